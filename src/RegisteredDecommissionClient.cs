/*
 * Requests online decommissioning of a registered cell, with full deletion flagged, and returns
 * the server's confirmation. DecommissionBeforeFullDelete validates the selection and builds a
 * JSON request. It passes the request to PostAuthenticatedJson with the account token as a bearer
 * credential, then reads the reply through ReadBool and ReadString. Those helpers turn missing or
 * null fields into false or an empty string. Every failed check throws InvalidOperationException,
 * so a result is returned only when the server said ok, echoed the same cell and supplied both a
 * token and a receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace PriroDex.PublicInstaller {
    internal sealed class RegisteredDecommissionClient {
        private const string ApiBase = "https://api.installer-service.example";

        /// <summary>
        /// Both required inputs are checked before any network call, so a missing cell ID or token
        /// fails locally without contacting the server.
        /// </summary>
        public RegisteredDecommissionResult DecommissionBeforeFullDelete(InstallSelection selection, string reason) {
            if (selection == null) throw new ArgumentNullException("selection");
            RequireValue(selection.CellId, "Registrierte Cell-ID");
            RequireValue(selection.AccountSessionToken, "authentifizierter Konto-/Installations-Token");

            Dictionary<string, object> request = new Dictionary<string, object>();
            request["cellId"] = selection.CellId.Trim();
            request["fullDeletionRequested"] = true;
            // A null or whitespace reason falls back to a fixed default text; any other reason is
            // sent trimmed.
            request["reason"] = string.IsNullOrWhiteSpace(reason) ? "user-requested-full-delete" : reason.Trim();
            // The round-trip "o" format produces an ISO 8601 UTC timestamp ending in "Z".
            request["requestedAtUtc"] = DateTime.UtcNow.ToString("o");
            request["client"] = "PriroDex-PublicInstaller";

            Dictionary<string, object> map = PostAuthenticatedJson("/v1/installer/decommission", selection.AccountSessionToken, request);
            RegisteredDecommissionResult result = new RegisteredDecommissionResult();
            result.Ok = ReadBool(map, "ok");
            result.CellId = ReadString(map, "cellId");
            result.DecommissionToken = ReadString(map, "decommissionToken");
            result.ServerReceipt = ReadString(map, "serverReceipt");
            // ReadBool yields false for a missing or unreadable "ok", so an absent field counts as
            // a refusal.
            if (!result.Ok) throw new InvalidOperationException("Online-Stilllegung wurde vom Server nicht bestätigt.");
            // The server must echo the trimmed cell ID that was sent, compared case-insensitively.
            // A confirmation for any other cell aborts the full delete.
            if (!string.Equals(result.CellId, selection.CellId.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Online-Stilllegung bestätigt eine andere Cell-ID.");
            // ReadString returns an empty string for missing fields, so an omitted token or
            // receipt fails here.
            RequireValue(result.DecommissionToken, "Decommission-Token");
            RequireValue(result.ServerReceipt, "Server-Quittung");
            return result;
        }

        private static Dictionary<string, object> PostAuthenticatedJson(string path, string bearerToken, Dictionary<string, object> body) {
            Uri uri = new Uri(ApiBase + path);
            // Scheme and host are checked on the combined URI, so the request goes out only over
            // HTTPS to the expected host, whatever the path adds.
            if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Decommission-API muss HTTPS verwenden.");
            if (!string.Equals(uri.Host, "api.installer-service.example", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Decommission-API muss api.installer-service.example verwenden.");
            // The OR adds TLS 1.2 without removing protocols already enabled; the setting applies
            // process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            byte[] data = Encoding.UTF8.GetBytes(PublicJson.Serialize(body));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.UserAgent = "PriroDex-Bootstrapper/0.1.10";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // The caller has already rejected a null or whitespace token through RequireValue, so
            // Trim is safe here.
            request.Headers["Authorization"] = "Bearer " + bearerToken.Trim();
            // Both limits are 60000 ms, or 60 seconds: one for getting the response, one for
            // stream reads and writes.
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;
            // The length is the UTF-8 byte count, not the character count, so non-ASCII text in
            // the reason is sized correctly.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream()) {
                stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // GetResponse usually throws WebException for 4xx and 5xx, so this check covers
                // any other status outside 200–299 that arrives as a normal response.
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299) throw new InvalidOperationException("Online-Stilllegung fehlgeschlagen: " + response.StatusCode);
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    return PublicJson.ReadDictionary(reader.ReadToEnd());
                }
            }
        }

        private static void RequireValue(string value, string label) {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(label + " fehlt.");
        }

        private static string ReadString(Dictionary<string, object> map, string key) {
            // Non-string values go through Convert.ToString, so a JSON number 5 becomes "5".
            return map == null || !map.ContainsKey(key) || map[key] == null ? "" : Convert.ToString(map[key]);
        }

        private static bool ReadBool(Dictionary<string, object> map, string key) {
            if (map == null || !map.ContainsKey(key) || map[key] == null) return false;
            if (map[key] is bool) return (bool)map[key];
            bool value;
            // Only a value that bool.TryParse reads as true counts, such as "True" or "true"; 1 or
            // "yes" gives false.
            return bool.TryParse(Convert.ToString(map[key]), out value) && value;
        }
    }

    internal sealed class RegisteredDecommissionResult {
        public bool Ok { get; set; }
        public string CellId { get; set; }
        public string DecommissionToken { get; set; }
        public string ServerReceipt { get; set; }
    }
}
