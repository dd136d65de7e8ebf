/*
 * Signs in to Dropbox by OAuth2 authorization code and provides a shared POST helper for its API.
 * AuthorizeUrl builds the page where the user gets a code. ExchangeCode trades that code for a
 * refresh token, and AccessToken later trades the refresh token for a short-lived access token.
 * Both go through Token, which adds the app key and secret and posts the form to /oauth2/token via
 * Post. Post returns the JSON reply as a dictionary and turns an HTTP error into an exception
 * carrying the server's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DBBackupManager
{
    // OAuth2 Dropbox (code d'autorisation, acces hors ligne => refresh token) et appel HTTP commun a l'API.
    // Adresses : DropboxAuthUrl, DropboxApiUrl (configuration).
    static class DropboxAuth
    {
        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        public static string AuthorizeUrl(string appKey)
        {
            // token_access_type=offline is what makes the token endpoint include a refresh_token
            // in the reply read by ExchangeCode.
            return Config.Get("DropboxAuthUrl") + "?client_id=" + Esc(appKey) + "&response_type=code&token_access_type=offline";
        }

        // Leve une exception avec le message du serveur si le code est refuse.
        public static void ExchangeCode(string appKey, string appSecret, string code, out string refreshToken)
        {
            // A reply without refresh_token makes the dictionary indexer throw
            // KeyNotFoundException.
            refreshToken = (string)Token("grant_type=authorization_code&code=" + Esc(code), appKey, appSecret)["refresh_token"];
        }

        // Jeton d'acces de courte duree obtenu a partir du refresh token.
        public static string AccessToken(string appKey, string appSecret, string refreshToken)
        {
            return (string)Token("grant_type=refresh_token&refresh_token=" + Esc(refreshToken), appKey, appSecret)["access_token"];
        }

        static Dictionary<string, object> Token(string form, string appKey, string appSecret)
        {
            // The key and secret are escaped into the form body, and Esc turns null into an empty
            // value.
            byte[] body = Encoding.UTF8.GetBytes(form + "&client_id=" + Esc(appKey) + "&client_secret=" + Esc(appSecret));
            return Post(Config.Get("DropboxApiUrl").TrimEnd('/') + "/oauth2/token", "application/x-www-form-urlencoded", body, null, null);
        }

        // POST ; reponse JSON. Erreur HTTP => exception portant le message du serveur.
        public static Dictionary<string, object> Post(string url, string contentType, byte[] body, string token, string apiArg)
        {
            // Adds TLS 1.2 to the process-wide set without dropping the protocols already enabled;
            // any failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = contentType; req.Timeout = 120000;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (apiArg != null) req.Headers["Dropbox-API-Arg"] = apiArg;
            // ContentLength is taken from body, so body must not be null.
            req.ContentLength = body.Length;
            try
            {
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream()))
                    return Json(rd.ReadToEnd());
            }
            catch (WebException ex)
            {
                // When there is no response at all, as on a timeout or a refused connection, the
                // exception is rethrown unchanged.
                if (ex.Response == null) throw;
                string text;
                using (var rd = new StreamReader(ex.Response.GetResponseStream())) text = rd.ReadToEnd();
                string msg = text;
                try
                {
                    var e = Json(text);
                    // error_description is tried first, then error_summary, else the raw body. A
                    // body that is not JSON also keeps the raw text, through the empty catch.
                    msg = e.ContainsKey("error_description") ? (string)e["error_description"]
                        : e.ContainsKey("error_summary") ? (string)e["error_summary"] : text;
                }
                catch { }
                throw new Exception("Dropbox: " + msg, ex);
            }
        }

        static Dictionary<string, object> Json(string s)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
        }

        public static string ToJson(object o) { return new JavaScriptSerializer().Serialize(o); }
    }
}
