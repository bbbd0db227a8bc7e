/*
 * WinForms helpers for the AutoCAD UI: the active drawing, a right-to-left information box, and
 * setup for small right-to-left dialogs. The flags make Hebrew text in the message box read and
 * align from the right.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ralvenor.Plugin
{
    static class Ui
    {
        /// <summary>The drawing the person is working in, or null when none is open.</summary>
        public static Autodesk.AutoCAD.ApplicationServices.Document AcadDoc() =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// A right-to-left information box titled ParametriCAD.
        /// </summary>
        public static void Message(string text)
        {
            MessageBox.Show(text, "ParametriCAD", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }

        /// <summary>
        /// Makes a form a fixed-size, right-to-left dialog whose client area is w by h pixels,
        /// centred on its parent, with mirrored layout and no minimize or maximize box.
        /// </summary>
        public static void Rtl(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.RightToLeft = RightToLeft.Yes;
            f.RightToLeftLayout = true;
            f.Font = new Font("Segoe UI", 9.5f);
            f.ClientSize = new Size(w, h);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
        }
    }
}
