using System;
using System.IO;
using System.Net;

namespace DBBackupManager
{
    // Signalement console de supervision : POST {apiKey, status} vers <ConsoleUrl>/api/report.
    // Ne lève jamais d'exception vers l'appelant.
    internal static class ConsoleReporter
    {
        static string JsonEsc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // status : "ok" ou "error". Clé API lue/déchiffrée depuis la config. Pas de console configurée => no-op silencieux.
        public static void Report(string status)
        {
            try
            {
                string url = Config.Get("ConsoleUrl");
                string apiKey = Sec.Unprotect(Config.Get("DeviceApiKeyEnc"));
                if (Compat.IsNullOrWhiteSpace(url) || Compat.IsNullOrWhiteSpace(apiKey)) return; // pas de console configurée => no-op

                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

                string body = "{\"apiKey\":\"" + JsonEsc(apiKey) + "\",\"status\":\"" + JsonEsc(status) + "\"}";
                var req = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/api/report");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 8000;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var resp = req.GetResponse()) { }
                Logger.Write("[Console] rapport envoye: " + status);
            }
            catch (Exception ex) { Logger.Write("[Console] rapport echoue: " + ex.Message); }
        }
    }
}
