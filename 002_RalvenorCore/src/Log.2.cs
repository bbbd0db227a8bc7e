using System;
using System.IO;
using System.Net.Http;

namespace Ralvenor.Core
{
    // ---- the logbook --------------------------------------------------

    public static class Log
    {
        /// <summary>
        /// Past this size the file is cut to its second half before the next line is added, so it
        /// stays near 512 KB and the newest lines survive.
        /// </summary>
        const long MaxBytes = 512 * 1024;
        static readonly object Gate = new object();
        public static string PathOverride;

        public static string FilePath => PathOverride ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ParametriCAD-AutoCAD", "ralvenor.log");

        public static void Write(string line)
        {
            try
            {
                // One lock for writing and for Tail, so a reader never sees the file halfway
                // through being cut.
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        var text = File.ReadAllText(FilePath);
                        // The cut can land mid-line, so the first line after it may be a fragment.
                        File.WriteAllText(FilePath, text.Substring(text.Length / 2));
                    }
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                        line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
            }
            catch { } // never let logging break a command
        }

        public static string Tail(int max = 20000)
        {
            // Only the last max characters are returned, 20000 by default; any failure, including
            // a missing file, gives an empty string.
            try { lock (Gate) { var s = File.ReadAllText(FilePath); return s.Length > max ? s.Substring(s.Length - max) : s; } }
            catch { return ""; }
        }
    }
}
