// Stands in for AutoCAD's editor (Autodesk.AutoCAD.EditorInput): the command line's messages
// (written to standard output), prompts answered from what is typed, the pickfirst selection
// and the view.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Only four statuses are defined here. AutoCAD also has Keyword, Other and Modeless, so no
    /// prompt in this stub ever answers with a keyword.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Cancel = -5002, Error = -5001 }

    public class PromptOptions
    {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions { public PromptPointOptions(string message) : base(message) { } }

    public sealed class PromptDistanceOptions : PromptOptions { public PromptDistanceOptions(string message) : base(message) { } }
    public sealed class PromptAngleOptions : PromptOptions { public PromptAngleOptions(string message) : base(message) { } }
    public sealed class PromptKeywordOptions : PromptOptions { public PromptKeywordOptions(string message) : base(message) { } }
    public sealed class PromptStringOptions : PromptOptions { public PromptStringOptions(string message) : base(message) { } }
    public sealed class PromptIntegerOptions : PromptOptions { public PromptIntegerOptions(string message) : base(message) { } }
    public sealed class PromptDoubleOptions : PromptOptions { public PromptDoubleOptions(string message) : base(message) { } }
    public sealed class PromptEntityOptions : PromptOptions { public PromptEntityOptions(string message) : base(message) { } }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    /// <summary>What a prompt is about to ask; raised before the editor waits for the answer.</summary>
    public abstract class PromptOptionsEventArgs<T> : EventArgs
    {
        internal PromptOptionsEventArgs(T options) { Options = options; }
        public T Options { get; }
    }

    public sealed class PromptPointOptionsEventArgs : PromptOptionsEventArgs<PromptPointOptions> { internal PromptPointOptionsEventArgs(PromptPointOptions o) : base(o) { } }
    public sealed class PromptDistanceOptionsEventArgs : PromptOptionsEventArgs<PromptDistanceOptions> { internal PromptDistanceOptionsEventArgs(PromptDistanceOptions o) : base(o) { } }
    public sealed class PromptAngleOptionsEventArgs : PromptOptionsEventArgs<PromptAngleOptions> { internal PromptAngleOptionsEventArgs(PromptAngleOptions o) : base(o) { } }
    public sealed class PromptKeywordOptionsEventArgs : PromptOptionsEventArgs<PromptKeywordOptions> { internal PromptKeywordOptionsEventArgs(PromptKeywordOptions o) : base(o) { } }
    public sealed class PromptStringOptionsEventArgs : PromptOptionsEventArgs<PromptStringOptions> { internal PromptStringOptionsEventArgs(PromptStringOptions o) : base(o) { } }
    public sealed class PromptIntegerOptionsEventArgs : PromptOptionsEventArgs<PromptIntegerOptions> { internal PromptIntegerOptionsEventArgs(PromptIntegerOptions o) : base(o) { } }
    public sealed class PromptDoubleOptionsEventArgs : PromptOptionsEventArgs<PromptDoubleOptions> { internal PromptDoubleOptionsEventArgs(PromptDoubleOptions o) : base(o) { } }
    public sealed class PromptEntityOptionsEventArgs : PromptOptionsEventArgs<PromptEntityOptions> { internal PromptEntityOptionsEventArgs(PromptEntityOptions o) : base(o) { } }
    public sealed class PromptSelectionOptionsEventArgs : PromptOptionsEventArgs<PromptSelectionOptions> { internal PromptSelectionOptionsEventArgs(PromptSelectionOptions o) : base(o) { } }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;

        SelectionSet(ObjectId[] ids) { this.ids = ids; }

        internal static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids.ToArray());
        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>While a modal window steps aside for a pick; disposing brings it back.</summary>
    public sealed class EditorUserInteraction : IDisposable
    {
        readonly System.Windows.Window window;
        readonly bool wasVisible;

        internal EditorUserInteraction(System.Windows.Window window)
        {
            this.window = window;
            wasVisible = window != null && window.IsVisible;
            if (wasVisible) window.Hide();
        }

        public void Dispose()
        {
            if (wasVisible) window.Show();
        }
    }

    /// <summary>A document's command line and view.</summary>
    public sealed class Editor
    {
        ObjectId[] implied = new ObjectId[0];
        ViewTableRecord view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Width = 16, Height = 9 };

        internal Editor(Document document) { Document = document; }

        internal Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public event EventHandler EnteringQuiescentState;
        public event EventHandler LeavingQuiescentState;
        public event EventHandler<PromptPointOptionsEventArgs> PromptingForPoint;
        public event EventHandler<PromptPointOptionsEventArgs> PromptingForCorner;
        // AutoCAD's own commands raise these from their prompts; those commands are not rebuilt here.
#pragma warning disable CS0067
        public event EventHandler<PromptDistanceOptionsEventArgs> PromptingForDistance;
        public event EventHandler<PromptAngleOptionsEventArgs> PromptingForAngle;
        public event EventHandler<PromptKeywordOptionsEventArgs> PromptingForKeyword;
        public event EventHandler<PromptStringOptionsEventArgs> PromptingForString;
        public event EventHandler<PromptIntegerOptionsEventArgs> PromptingForInteger;
        public event EventHandler<PromptDoubleOptionsEventArgs> PromptingForDouble;
        public event EventHandler<PromptEntityOptionsEventArgs> PromptingForEntity;
        public event EventHandler<PromptSelectionOptionsEventArgs> PromptingForSelection;
#pragma warning restore CS0067

        internal void OnQuiescent(bool quiet) => (quiet ? EnteringQuiescentState : LeavingQuiescentState)?.Invoke(this, EventArgs.Empty);

        /// <summary>The command line's text goes to standard output.</summary>
        public void WriteMessage(string message)
        {
            Console.Write(message);
            Console.Out.Flush();
        }

        /// <summary>The pickfirst set: erased and foreign objects are left out.</summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            implied = (selectedObjects ?? new ObjectId[0])
                .Where(id => id.db == Document.Database && !id.IsErased && id.Object is Entity).Distinct().ToArray();
            Document.OnImpliedSelectionChanged();
        }

        public PromptSelectionResult SelectImplied() =>
            implied.Any(id => !id.IsErased)
                ? new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(implied.Where(id => !id.IsErased).ToArray()))
                : new PromptSelectionResult(PromptStatus.Error, null);

        public PromptPointResult GetPoint(string message)
        {
            PromptingForPoint?.Invoke(this, new PromptPointOptionsEventArgs(new PromptPointOptions(message)));
            return AskPoint(message);
        }

        /// <summary>The opposite corner of a box from basePoint: answered as a point is.</summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint)
        {
            // basePoint is not used. In AutoCAD a rubber-band box is drawn from it while the
            // corner is picked; here the corner comes back exactly as a plain point would.
            PromptingForCorner?.Invoke(this, new PromptPointOptionsEventArgs(new PromptPointOptions(message)));
            return AskPoint(message);
        }

        /// <summary>
        /// "x,y" or "x,y,z" answers; Enter gives None, a cancel Cancel; anything else is said to be
        /// no point and asked again.
        /// </summary>
        PromptPointResult AskPoint(string message)
        {
            while (true)
            {
                WriteMessage(message ?? "");
                string answer = Document.CommandLine.Answer();
                if (answer == null) { WriteMessage("*Cancel*\n"); return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin); }
                if (answer.Length == 0) return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                // Only absolute coordinates are read. AutoCAD's relative "@x,y" and polar "d<a"
                // entries, and keywords, fall through to the error message here, and the prompt
                // repeats.
                var parts = answer.Split(',');
                var values = parts.Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null).ToList();
                if ((parts.Length == 2 || parts.Length == 3) && values.All(v => v != null))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(values[0].Value, values[1].Value, parts.Length == 3 ? values[2].Value : 0));
                WriteMessage("\nPoint or option keyword required.\n");
            }
        }

        public ViewTableRecord GetCurrentView() => view.Clone();

        /// <summary>A zoom or pan is a new view: it is kept, nothing is drawn.</summary>
        public void SetCurrentView(ViewTableRecord value)
        {
            if (value.Width <= 0 || value.Height <= 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            view = value.Clone();
        }

        /// <summary>Regenerates the drawing: here, its extents are measured again.</summary>
        public void Regen() => Document.Database.UpdateExt(true);

        public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new EditorUserInteraction(window);
    }
}
