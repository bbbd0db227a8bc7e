using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Ralvenor.Core
{
    /// <summary>
    /// The vendor's web service: the map imports, the on/off flags and the latest release. Every
    /// call answers: when the service cannot be reached, an import answers "offline" and the flags
    /// read as off.
    /// </summary>
    public static class Api
    {
        /// <summary>The vendor's site, where the service and its pages live.</summary>
        public const string Site = "https://cadvendor.example";

        /// <summary>
        /// The service's address. The "apiUrl" setting points it elsewhere, such as the stand-in
        /// service on 127.0.0.1.
        /// </summary>
        public static string Base
        {
            get
            {
                var s = Settings.Get("apiUrl");
                return string.IsNullOrWhiteSpace(s) ? Site : s.Trim().TrimEnd('/');
            }
        }

        /// <summary>The feedback page on the vendor's site, told which host and which version it is.</summary>
        public static string FeedbackUrl(string host, string version)
        {
            return Site + "/cad/feedback.html?host=" + Uri.EscapeDataString(host ?? "")
                + "&version=" + Uri.EscapeDataString(version ?? "");
        }

        /// <summary>The flags for this install, or null when the service did not answer.</summary>
        public static object Flags(string installId)
        {
            return Call("/api/flags?install=" + Uri.EscapeDataString(installId ?? ""), null, 15);
        }

        /// <summary>Only a flag that is there and true allows, so no answer allows nothing.</summary>
        public static bool Allows(object flags, string name)
        {
            return Json.Bool(flags, name);
        }

        /// <summary>Whether the assistants may be installed with one click.</summary>
        public static bool InstallAllowed(string installId)
        {
            return Allows(Flags(installId), "install");
        }

        /// <summary>
        /// Sends an import's body and returns the service's answer. A service that cannot be
        /// reached, or does not answer an object, gives ok false with reason "offline".
        /// </summary>
        public static object Import(ImportKind kind, Dictionary<string, object> body, string installId)
        {
            // A large plan can take the service up to a minute, so the wait is longer than that.
            var answer = Call("/api/import?kind=" + kind.Header + "&install=" + Uri.EscapeDataString(installId ?? ""), body, 120);
            if (!(answer is Dictionary<string, object>))
                return Json.Obj("ok", false, "reason", "offline");
            if (!Json.Bool(answer, "ok")) Log.Write("import: " + kind.Command + " refused: " + Json.Str(answer, "reason"));
            return answer;
        }

        /// <summary>
        /// One request to the service: a GET without a body, a POST of JSON with one. The answer's
        /// JSON whatever the status, or null when nothing readable came back.
        /// </summary>
        internal static object Call(string path, object body, int seconds)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) })
                {
                    var r = body == null ? http.GetAsync(Base + path).Result
                        : http.PostAsync(Base + path, new StringContent(Json.Write(body), Encoding.UTF8, "application/json")).Result;
                    object v;
                    return Json.TryParse(r.Content.ReadAsStringAsync().Result, out v) ? v : null;
                }
            }
            catch (Exception ex)
            {
                // Result wraps the real failure, which is the one worth logging.
                var e = ex is AggregateException ? ex.GetBaseException() : ex;
                Log.Write("api: " + path.Split('?')[0] + " " + e.GetType().Name + " " + e.Message);
                return null;
            }
        }
    }
}
