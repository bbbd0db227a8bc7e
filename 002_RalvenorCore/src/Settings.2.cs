using System;
using System.Security.Cryptography;
using System.IO;

namespace Ralvenor.Core
{
    // Atsitiktinis diegimo ID (pirmajam paleidimui).
    // Talpinama %APPDATA%\ParametriCAD-AutoCAD\settings.json
    public static class Settings
    {
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ParametriCAD-AutoCAD"); }
        }
        private static string File { get { return Path.Combine(Dir, "settings.json"); } }

        private static System.Collections.Generic.Dictionary<string, object> Load()
        {
            // A missing file, unreadable JSON or a non-object root all yield an empty map, so
            // reads never throw here.
            try { return Json.Parse(System.IO.File.ReadAllText(File)) as System.Collections.Generic.Dictionary<string, object>
                        ?? new System.Collections.Generic.Dictionary<string, object>(); }
            catch { return new System.Collections.Generic.Dictionary<string, object>(); }
        }

        public static string Get(string key)
        {
            return Json.Str(Load(), key);
        }

        public static void Set(string key, string value)
        {
            // Reloads the file first so other keys already saved are kept on rewrite.
            var d = Load();
            d[key] = value;
            // Creates the folder on first write; WriteAllText fails if it is absent.
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, Json.Pretty(d));
        }

        // Diegimo ID: atsitiktinis hex, įrašomas į settings.json vieną kartą (pirmajam paleidimui); jei nėra — sugeneruojamas.
        public static string InstallId()
        {
            string id = Get("installId");
            // A stored ID is reused only if it is 8–64 chars of letters, digits or '-'; a missing
            // or malformed one is replaced and overwritten.
            if (id != null && id.Length >= 8 && id.Length <= 64)
            {
                bool ok = true;
                foreach (char c in id) { if (!char.IsLetterOrDigit(c) && c != '-') { ok = false; break; } }
                if (ok) return id;
            }
            byte[] b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // 16 random bytes become 32 lowercase hex chars with the separators removed, e.g.
            // "0A-FF-..." becomes "0aff...", which falls within the 8–64 letter-or-digit check
            // above.
            id = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            Set("installId", id);
            return id;
        }
    }
}
