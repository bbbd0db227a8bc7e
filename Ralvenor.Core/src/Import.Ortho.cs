using System;

namespace Ralvenor.Core
{
    /// <summary>A kind of map material and the command that opens it.</summary>
    public sealed partial class ImportKind
    {
        public static readonly ImportKind Ortho = new ImportKind
        {
            Command = "RALVENOR_ORTHO", Title = "תצ\"א",
            Subtitle = "מסמנים מלבן ומקבלים תמונת לוויין במקום הנכון.",
            Header = "aerial", DefaultLayer = "IMPORT-ORTHO", Layers = new[] { "ortho" }
        };
        /// <summary>
        /// Kinds are compared by reference, so only the static instances match.
        /// </summary>
        public bool IsOrtho => this == Ortho;
    }

    /// <summary>The choices the user made, in one object, so it can be remembered between runs.</summary>
    public sealed partial class ImportOptions
    {
        public bool ApprovedOnly = true;
        public string OrthoSource = "eox-2016";
    }

    /// <summary>The image that comes back with the answer: bytes, the sheet that places them, who gave them.</summary>
    public sealed class MapImage
    {
        public string Name;
        public string Ext;
        public string World;
        public string Source;
        public string Date;
        public byte[] Data;
        public int Width;
        public int Height;
    }

}
