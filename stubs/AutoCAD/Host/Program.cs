// Stands in for AutoCAD the program: it opens a drawing, loads the plug-in the way AutoCAD loads a
// .NET application, and runs each line typed on standard input at the drawing's command line, on
// the main thread under a WinForms message loop. With --bridge it also does the assistant
// palette's part in opening the plug-in's bridge, since that palette is WPF.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.Runtime;
using AutoCAD.StandIn;
using Ralvenor.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace AutoCAD.Host
{
    static class Program
    {
        static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        static volatile bool inputEnded;
        static bool exiting, idlePosted;
        /// <summary>Posts work to this main thread's message loop.</summary>
        static readonly Control poster = new Control();
        static readonly List<IExtensionApplication> applications = new List<IExtensionApplication>();
        /// <summary>As in AutoCAD, a command's class is made once per drawing it runs in.</summary>
        static readonly Dictionary<(Type, Document), object> instances = new Dictionary<(Type, Document), object>();
        /// <summary>Held for the whole session, as the palette holds its bridge.</summary>
        static BridgeServer bridge;

        [STAThread]
        static int Main(string[] args)
        {
            string drawing = null, bridgeFile = null;
            bool confirm = false;
            var allowed = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                bool value = i + 1 < args.Length;
                if (args[i] == "--bridge" && value) bridgeFile = args[++i];
                else if (args[i] == "--allow" && value) allowed.Add(Path.GetFullPath(args[++i]));
                else if (args[i] == "--confirm" && value && (args[i + 1] == "yes" || args[i + 1] == "no")) confirm = args[++i] == "yes";
                else if (!args[i].StartsWith("--") && drawing == null) drawing = args[i];
                else
                {
                    Console.Error.WriteLine("usage: AutoCAD.Host.exe [drawing.dxf] [--bridge TOKENFILE] [--allow PATH]... [--confirm yes|no]");
                    return 2;
                }
            }

            // The drawing is open before the plug-in loads, as when AutoCAD starts with one.
            try { Session.Open(drawing); }
            catch (Exception e)
            {
                Console.Error.WriteLine("cannot open " + drawing + ": " + e.Message);
                return 1;
            }
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ralvenor.Plugin.dll"));
            Load(plugin);
            // AutoCAD's window, and with it the ribbon, comes up after the plug-ins have loaded.
            Step("ribbon", Session.ShowRibbon);
            if (bridgeFile != null) Step("bridge", () => OpenBridge(plugin, bridgeFile, allowed, confirm));

            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true, Name = "host-input" }.Start();
            IntPtr handle = poster.Handle;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
            System.Windows.Forms.Application.Run();
            return 0;
        }

        /// <summary>
        /// Registers every [CommandMethod] of the plug-in by its global name, then makes and
        /// initializes its IExtensionApplication. Types that cannot load here (WPF) are passed over.
        /// </summary>
        static void Load(Assembly plugin)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static); }
                catch (Exception) { continue; }
                foreach (var method in methods)
                {
                    // A method whose signature names a WPF type cannot even be looked at under Mono.
                    object[] marks;
                    try { marks = method.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
                    catch (Exception) { continue; }
                    foreach (CommandMethodAttribute a in marks)
                        Session.AddCommand(a.GlobalName, a.Flags, () => Run(a.GlobalName, type, method));
                }
            }
            foreach (var type in types.Where(IsApplication))
            {
                long logged = File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;
                Step(type.Name + ".Initialize", () =>
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(type);
                    applications.Add(app);
                    app.Initialize();
                });
                // Initialize keeps its own failures from AutoCAD and only logs them: they are told here.
                if (File.Exists(Log.FilePath))
                    using (var log = new StreamReader(File.Open(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        log.BaseStream.Seek(logged, SeekOrigin.Begin);
                        string line;
                        while ((line = log.ReadLine()) != null)
                            if (Regex.Match(line, @"failed: (?:[\w.]+\.)?(\w+: .*?)(?:\s+at |$)") is var m && m.Success)
                                Console.WriteLine(type.Name + ".Initialize: " + m.Groups[1].Value);
                    }
            }
        }

        /// <summary>A class AutoCAD would initialize; a class that does not load here (its fields name WPF types) is none.</summary>
        static bool IsApplication(Type type)
        {
            try { return typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract; }
            catch (TypeLoadException) { return false; }
        }

        /// <summary>One command: a failure is printed, then rethrown so the command counts as failed.</summary>
        static void Run(string name, Type type, MethodInfo method)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                object target = null;
                if (!method.IsStatic && !instances.TryGetValue((type, doc), out target))
                    instances[(type, doc)] = target = Activator.CreateInstance(type);
                method.Invoke(target, null);
            }
            catch (Exception e)
            {
                var inner = Unwrap(e);
                Report(name, inner);
                ExceptionDispatchInfo.Capture(inner).Throw();
            }
        }

        static void Step(string name, Action step)
        {
            try { step(); }
            catch (Exception e) { Report(name, Unwrap(e)); }
        }

        /// <summary>What failed, on one line: most often a WPF class that Mono cannot load.</summary>
        static void Report(string name, Exception e) =>
            Console.WriteLine(name + ": " + e.GetType().Name + ": " + e.Message.Replace("\r", "").Replace('\n', ' '));

        static Exception Unwrap(Exception e)
        {
            while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>
        /// Every 50 ms: message boxes are answered and typed lines go to the command line; then,
        /// as a message of its own (the timer does not tick again while its handler runs, and a
        /// command may open a message box), what waits runs and Idle is raised.
        /// </summary>
        static void Tick()
        {
            AnswerMessageBoxes();
            while (typed.TryDequeue(out var line)) Session.Type(line);
            if (inputEnded && typed.IsEmpty) Session.EndOfInput = true;
            if (Session.Busy || idlePosted) return;
            idlePosted = true;
            poster.BeginInvoke(new Action(Idle));
        }

        /// <summary>Once the input has ended and all of it has run, the plug-in is terminated and the drawings closed.</summary>
        static void Idle()
        {
            idlePosted = false;
            Session.Idle();
            if (!Session.EndOfInput || Session.Busy || Session.Pending || exiting) return;
            exiting = true;
            foreach (var app in applications) Step(app.GetType().Name + ".Terminate", app.Terminate);
            foreach (Document doc in AcApp.DocumentManager) Session.Close(doc);
            // A thread still waiting to accept a connection can keep Mono from exiting.
            bridge?.Dispose();
            System.Windows.Forms.Application.ExitThread();
        }

        /// <summary>
        /// A message box waits for a click nobody can give here: its text is printed and it is
        /// answered OK. Mono keeps the text in a field of its message box; the caption stands in
        /// for it elsewhere.
        /// </summary>
        static void AnswerMessageBoxes()
        {
            foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                var field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                string text = field?.GetValue(form) as string ?? form.Text;
                Console.WriteLine("message: " + text.Replace("\r", "").Replace('\n', ' '));
                form.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// What AiPalette.Show and AiPane.Run do to open the bridge: Acad.Init, a BridgeServer over
        /// Acad.Tool with its token in file, and the palette's callbacks in plain form. PathAllowed
        /// allows the paths given with --allow, Confirm answers as --confirm says, proposals,
        /// refusals and vetoes are printed.
        /// </summary>
        static void OpenBridge(Assembly plugin, string file, List<string> allowed, bool confirm)
        {
            const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var acad = plugin.GetType("Ralvenor.Plugin.Acad", true);
            acad.GetMethod("Init", any).Invoke(null, null);
            var tool = (Func<string, Dictionary<string, object>, object>)Delegate.CreateDelegate(
                typeof(Func<string, Dictionary<string, object>, object>), acad.GetMethod("Tool", any));
            bridge = new BridgeServer(tool);
            File.WriteAllText(file, bridge.Token);
            acad.GetField("PathAllowed", any).SetValue(null, new Func<string, bool>(full => OtherFile.Named(full, new string[0], allowed)));
            acad.GetField("Confirm", any).SetValue(null, new Func<string, bool>(text =>
            {
                Console.WriteLine("confirm: " + text.Replace('\n', ' ') + " -> " + (confirm ? "yes" : "no"));
                return confirm;
            }));
            acad.GetField("ShowProposal", any).SetValue(null, new Action<string, string, string>((name, lisp, why) =>
                Console.WriteLine("proposal: " + name + ": " + why.Replace('\n', ' '))));
            acad.GetField("ShowRefusal", any).SetValue(null, new Action<string, string>((name, why) =>
                Console.WriteLine("refusal: " + name + ": " + why)));
            plugin.GetType("Ralvenor.Plugin.ToolGuard", true).GetEvent("OnVeto")
                .AddEventHandler(null, new Action<string, string>((running, command) => Console.WriteLine("vetoed: " + command + " inside " + running)));
            Console.WriteLine("bridge 127.0.0.1:" + bridge.Port);
        }
    }
}
