/*
 * Registers the plugin's AutoCAD commands, which ribbon buttons send and users can also type. The
 * five import commands differ only in the ImportKind they pass to Import. Import logs the command,
 * runs MapDraw.Run, and turns any exception into a log entry and a message box, so a failure never
 * reaches AutoCAD. The live map, AI palette, feedback and web-site commands log their name first.
 * The two browser commands show the address in a message if the shell launch throws.
 */
using System;
// AutoCAD's Runtime namespace has an Exception too: a plain catch means any exception.
using Exception = System.Exception;
using Ralvenor.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Ralvenor.Plugin
{
    /// <summary>Ribbon buttons run these as "_RALVENOR_PARCELS", and people can type them too.</summary>
    public class Commands
    {
        /// <summary>
        /// Each attribute name is the string the ribbon sends, with a leading underscore and a
        /// trailing space.
        /// </summary>
        [CommandMethod("RALVENOR_PARCELS")] public void Parcels() => Import(ImportKind.Parcels);
        [CommandMethod("RALVENOR_PLANS")] public void Plans() => Import(ImportKind.Plans);
        [CommandMethod("RALVENOR_BUILDINGS")] public void Buildings() => Import(ImportKind.Buildings);
        [CommandMethod("RALVENOR_ROADS")] public void Roads() => Import(ImportKind.Roads);
        [CommandMethod("RALVENOR_CONTOURS")] public void Contours() => Import(ImportKind.Contours);

        /// <summary>
        /// CommandFlags.Session runs the command in the application context, not inside one
        /// document's command.
        /// </summary>
        [CommandMethod("RALVENOR_LIVEMAP", CommandFlags.Session)]
        public void LiveMapCmd()
        {
            Log.Write("cmd: RALVENOR_LIVEMAP");
            try { LiveMap.Show(); }
            catch (Exception ex)
            {
                Log.Write("RALVENOR_LIVEMAP failed: " + ex);
                Ui.Message("המפה החיה לא נפתחה: " + ex.Message);
            }
        }

        /// <summary>
        /// This command has no Session flag, so AutoCAD runs it in the active document's context.
        /// </summary>
        [CommandMethod("RALVENOR_LIVEMAP_PICK")]
        public void LiveMapPick() => LiveMap.Pick();

        /// <summary>
        /// Shared path for every import command. kind.Command names the command in the log lines.
        /// </summary>
        static void Import(ImportKind kind)
        {
            Log.Write("cmd: " + kind.Command);
            // Exception here is System.Exception, so the catch takes every failure. The log gets
            // the full exception text, while the user sees only its message.
            try { MapDraw.Run(kind); }
            catch (Exception ex)
            {
                Log.Write(kind.Command + " failed: " + ex);
                Ui.Message("הייבוא לא הצליח: " + ex.Message);
            }
        }

        [CommandMethod("RALVENOR_AI", CommandFlags.Session)]
        public void Ai()
        {
            Log.Write("cmd: RALVENOR_AI");
            AiPalette.Show();
        }

        /// <summary>Opens the feedback form in the user's browser.</summary>
        [CommandMethod("RALVENOR_FEEDBACK", CommandFlags.Session)]
        public void Feedback()
        {
            Log.Write("cmd: RALVENOR_FEEDBACK");
            // The form address is built from the host name "autocad" and the running AutoCAD
            // version.
            var url = Api.FeedbackUrl("autocad", PluginApp.AcadVersion);
            try
            {
                // UseShellExecute = true lets the operating system open the address in the default
                // browser. Without it, Process.Start cannot launch a URL directly.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write("feedback: browser failed: " + ex.Message);
                // If no browser opens, the address is shown so the user can copy it by hand.
                Ui.Message("לא הצלחתי לפתוח את הדפדפן. הטופס נמצא כאן: " + url);
            }
        }

        /// <summary>Opens ELVABEX's site in the user's browser.</summary>
        [CommandMethod("RALVENOR_ELVABEX", CommandFlags.Session)]
        public void Elvabex()
        {
            Log.Write("cmd: RALVENOR_ELVABEX");
            var url = "https://office-tools.example/?utm_source=parametricad&utm_medium=autocad-plugin&utm_content=ribbon";
            try
            {
                // This launches the browser the same way as Feedback, with a fixed address and the
                // same fallback.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write("elvabex: browser failed: " + ex.Message);
                Ui.Message("לא הצלחתי לפתוח את הדפדפן. האתר של MELSALIO: " + url);
            }
        }
    }
}
