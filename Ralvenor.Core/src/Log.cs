using System;
using System.IO;

namespace Ralvenor.Core
{
    /// <summary>
    /// A small plain-text log. Every entry is one line, after its date and time.
    /// When the file grows past its limit, the older half is dropped.
    /// </summary>
    public static class Log
    {
        const long MaxBytes = 512 * 1024;

        public static string FilePath
        {
            get
            {
                return PathOverride ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ParametriCAD-AutoCAD", "ralvenor.log");
            }
        }
        /// <summary>
        /// When not null, this replaces the default log path.
        /// </summary>
        public static string PathOverride;

        static readonly object Gate = new object();

        /// <summary>
        /// Logging never throws. Any failure, even a null line, is swallowed and the entry is lost.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                // Trimming and appending happen under one lock, so writers in this process cannot
                // interleave them.
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var fi = new FileInfo(FilePath);
                    // Past 512 KiB (524288 bytes), the first half of the characters is dropped.
                    // The cut can fall inside a line.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        var old = File.ReadAllText(FilePath);
                        File.WriteAllText(FilePath, old.Substring(old.Length / 2));
                    }
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>The last part of the log, for the "copy for support" button.</summary>
        public static string Tail(int max = 20000)
        {
            try
            {
                lock (Gate)
                {
                    var s = File.ReadAllText(FilePath);
                    // This returns the last max characters, or "" when the file is missing or
                    // unreadable.
                    return s.Length > max ? s.Substring(s.Length - max) : s;
                }
            }
            catch { return ""; }
        }
    }
}
