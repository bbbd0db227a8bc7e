/*
 * Keeps string settings in one JSON file under the roaming application data folder. Every Get and
 * Set reloads the whole file, and Set writes it all back. A missing or unreadable file reads as
 * empty. InstallId makes a random id once and stores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Ralvenor.Core
{
    /// <summary>One small json file of settings.</summary>
    public static class Settings
    {
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ParametriCAD-AutoCAD"); } }
        /// <summary>
        /// The property is named File, so the class refers to System.IO.File by its full name.
        /// </summary>
        static string File { get { return Path.Combine(Dir, "settings.json"); } }

        static Dictionary<string, object> Load()
        {
            try { return Json.Parse(System.IO.File.ReadAllText(File)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        public static string Get(string key) { return Json.Str(Load(), key); }
        public static void Set(string key, string value)
        {
            var all = Load(); all[key] = value;
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, Json.Pretty(all));
        }
        /// <summary>Anonymous per-installation id. Random, made once and then kept.</summary>
        public static string InstallId()
        {
            var s = Get("installId");
            // A stored id is kept only if it is 8 to 64 letters, digits or dashes; anything else
            // is replaced.
            if (s == null || s.Length < 8 || s.Length > 64 || !s.All(c => Char.IsLetterOrDigit(c) || c == '-'))
            {
                var b = new byte[16];
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
                // The 16 random bytes give 32 lowercase hex characters.
                s = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                Set("installId", s);
            }
            return s;
        }
    }
}
