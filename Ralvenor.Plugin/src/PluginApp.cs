using System;
// AutoCAD's Runtime namespace has an Exception too: a plain catch means any exception.
using Exception = System.Exception;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;
using Ralvenor.Core;

namespace Ralvenor.Plugin
{
    /// <summary>Loaded when AutoCAD opens.</summary>
    public class PluginApp : IExtensionApplication
    {
        /// <summary>
        /// The host's version string, used in the start log line and in the feedback URL.
        /// </summary>
        public static string AcadVersion => AcApp.Version.ToString();

        public void Initialize()
        {
            // The name is compared without regard to case. Under the console host nothing below
            // runs, so there is no ribbon, tool guard or update check.
            if (System.Diagnostics.Process.GetCurrentProcess().ProcessName
                    .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
            {
                return; // AccoreConsole loads every installed plugin and has no ribbon or palette
            }

            try
            {
                Log.Write($"start: plugin {Core.Version.Text}, AutoCAD {AcadVersion}, "
                    + $"{(Environment.Is64BitProcess ? "x64" : "x86")}, .NET {Environment.Version}");
                // All the steps share one try, so a throw skips every later step. A failing ribbon
                // install, for example, also means no update notice.
                Acad.Init();
                Ribbon.Install();
                AiPalette.RemoveStaleAgyEntry();
                MyTools.Init();
                UpdateNotice.Start();
            }
            catch (Exception ex)
            {
                // Never let a failure here stop AutoCAD loading.
                Log.Write("start failed: " + ex);
            }
        }

        public void Terminate()
        {
            AiPalette.StopRunning();
            Log.Write("stop");
        }
    }
}
