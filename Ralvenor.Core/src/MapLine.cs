using System.Collections.Generic;

namespace Ralvenor.Core
{
    public sealed class MapLine
    {
        /// <summary>
        /// Starts empty, never null. Each point is one double[].
        /// </summary>
        public List<double[]> Pts = new List<double[]>();
        public bool Closed;
        public string Label;
        public double[] LabelPt;
        /// <summary>
        /// This is 0 when absent, the same as sea level.
        /// </summary>
        public double Elev;           // the ground elevation, when the file gives one
        public bool Index;            // an index contour, to be drawn heavier
        public int Code;              // the source layer code, for a readable layer name
        public string Name;           // the source layer's own name, when it has one
        public string Gush, Helka;    // what this split piece belongs to, for what the layer is called
        /// <summary>
        /// This is null when absent, unlike Elev.
        /// </summary>
        public double? LegalArea;     // the parcel's official area, when the service gave it
    }
}
