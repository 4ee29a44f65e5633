/*
 * Provides the installer's runtime helpers: blocking JSON posts and a reachability probe over one
 * shared HttpClient, a Windows version string, German text lookup from an embedded JSON resource,
 * and JSON reading and writing through JavaScriptSerializer. PostJson and TestConnectivity each
 * call ConfigureNetwork first, then block on the async HTTP calls. PostJson serializes through
 * PublicJson and turns request failures into one exception type. TestConnectivity records network
 * failures in a ConnectivityStatus instead of throwing. Localization.Load and the typed getters
 * also rely on PublicJson.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PriroDex.PublicInstaller
{
    internal static class PublicRuntimeSupport
    {
        // Shared HttpClient for all requests.
        private static readonly System.Net.Http.HttpClient Http = CreateHttpClient();
        /// <summary>
        /// A UTF-8 encoding that writes no byte order mark.
        /// </summary>
        public static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private static System.Net.Http.HttpClient CreateHttpClient()
        {
            System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
            // The timeout applies to every request made through the shared client. When it
            // expires, the call throws; PostJson wraps that exception and TestConnectivity stores
            // its message.
            client.Timeout = System.TimeSpan.FromSeconds(15);
            // As default headers, the Accept and User-Agent values go out with every request.
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PriroDex-PublicInstaller/0.1");
            return client;
        }

        public static void ConfigureNetwork()
        {
            // The |= operator adds TLS 1.2 while keeping protocols already enabled. The setting is
            // process-wide, so repeated calls change nothing further.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        // Synchronously post JSON to the API via HttpClient.
        // Returns the raw response body on success; throws on HTTP error.
        // The error message is passed through the provided redact function.
        public static string PostJson(string url, Dictionary<string, object> payload, System.Func<string, string> redact)
        {
            ConfigureNetwork();
            // Serialization runs outside the try block, so a payload the serializer rejects throws
            // its own exception, unwrapped.
            string json = PublicJson.Serialize(payload);
            using (System.Net.Http.StringContent content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json"))
            {
                System.Net.Http.HttpResponseMessage response = null;
                string result = "";
                try
                {
                    // Blocks the calling thread until the response arrives or the 15 second
                    // timeout expires.
                    response = Http.PostAsync(url, content).GetAwaiter().GetResult();
                    result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The body is read before the status check so a failing response's text can go
                    // into the exception message; the catch below appends it.
                    if (!response.IsSuccessStatusCode)
                        throw new System.InvalidOperationException("HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    return result;
                }
                catch (System.Exception ex)
                {
                    string msg = ex.Message;
                    // The body is appended only when one was read. For example, a 400 with body
                    // {"e":1} becomes "HTTP 400 Bad Request {"e":1}" before redact. After a
                    // timeout, result is still empty, so only the exception text is used.
                    if (!string.IsNullOrWhiteSpace(result)) msg += " " + result;
                    // The combined message passes through redact; the original exception is not
                    // attached as an inner exception.
                    throw new System.InvalidOperationException("Servermeldung fehlgeschlagen: " + redact(msg));
                }
                finally
                {
                    // Runs on both the return path and the throw path, so the response is released
                    // either way.
                    if (response != null) response.Dispose();
                }
            }
        }

        public static ConnectivityStatus TestConnectivity()
        {
            ConfigureNetwork();
            ConnectivityStatus status = new ConnectivityStatus();
            // A round-trip UTC timestamp, e.g. "2024-01-01T00:00:00.0000000Z"-style text.
            status.CheckedAt = System.DateTime.UtcNow.ToString("o");
            status.Url = BrireMexUrls.Api("status.php");
            try
            {
                System.Net.Http.HttpResponseMessage response = Http.GetAsync(status.Url).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                status.Reachable = response.IsSuccessStatusCode;
                // Any HTTP answer, even an error status, means the connection was established, so
                // TlsOk is true whenever a response arrived.
                status.TlsOk = true;
                status.HttpStatus = (int)response.StatusCode;
                status.Message = status.Reachable ? "Server erreichbar, TLS ok." : "Server antwortet unerwartet.";
                status.Response = body;
                response.Dispose();
            }
            catch (System.Exception ex)
            {
                status.Reachable = false;
                // Without a response, TLS is judged only from the exception text: it counts as
                // failed when the text contains "ssl" or "tls" in any case. HttpStatus and
                // Response keep their defaults of 0 and null.
                status.TlsOk = !ex.Message.ToLowerInvariant().Contains("ssl") && !ex.Message.ToLowerInvariant().Contains("tls");
                status.Message = ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Sequential Unicode layout lets the marshaller lay out the fields in the native version
        /// structure's order, with szCSDVersion as a fixed inline buffer of 128 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize; public int dwMajorVersion; public int dwMinorVersion; public int dwBuildNumber; public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        }
        /// <summary>
        /// Returns 0 on success; any other value is treated as failure.
        /// </summary>
        [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX version);

        public static string WindowsVersion()
        {
            try
            {
                RTL_OSVERSIONINFOEX info = new RTL_OSVERSIONINFOEX();
                // The size field must be set before the call so the native side knows the
                // structure's size.
                info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(RTL_OSVERSIONINFOEX));
                // The version is read directly from the native call, e.g. 10, 0, 19045 gives
                // "Microsoft Windows NT 10.0.19045".
                if (RtlGetVersion(ref info) == 0) return "Microsoft Windows NT " + info.dwMajorVersion + "." + info.dwMinorVersion + "." + info.dwBuildNumber;
            }
            catch { }
            // Fallback when the native call returns nonzero or throws, for example because the
            // entry point cannot be loaded.
            return System.Environment.OSVersion.VersionString;
        }
    }

    /// <summary>
    /// Filled by TestConnectivity; HttpStatus and Response stay unset when no response arrived.
    /// </summary>
    internal sealed class ConnectivityStatus
    {
        public string Url;
        public string CheckedAt;
        public bool Reachable;
        public bool TlsOk;
        public int HttpStatus;
        public string Message;
        public string Response;
    }

    internal sealed class Localization
    {
        private readonly System.Collections.Generic.Dictionary<string, string> values;

        private Localization(System.Collections.Generic.Dictionary<string, string> values)
        {
            this.values = values;
        }

        public string this[string key]
        {
            // A missing key yields the key in square brackets, e.g. "[finish]" when "finish" is
            // absent, so untranslated text stays visible instead of throwing.
            get { return values.ContainsKey(key) ? values[key] : "[" + key + "]"; }
        }

        public static Localization Load()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The name must match the embedded resource name exactly; a null stream means no
            // resource by that name exists.
            using (System.IO.Stream stream = assembly.GetManifestResourceStream("PriroDex.PublicInstaller.de.json"))
            {
                if (stream == null)
                {
                    throw new System.InvalidOperationException("Deutsche Sprachressourcen fehlen.");
                }

                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    // Reads the whole resource as UTF-8 and deserializes it into a flat map of
                    // strings.
                    System.Collections.Generic.Dictionary<string, string> loaded = PublicJson.Deserialize<System.Collections.Generic.Dictionary<string, string>>(reader.ReadToEnd());
                    return new Localization(loaded);
                }
            }
        }
    }

    // Thin wrapper around JavaScriptSerializer.
    internal static class PublicJson
    {
        /// <summary>
        /// A single serializer instance serves every call in this class.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

        public static string Serialize(object value)
        {
            return Serializer.Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            // Empty or whitespace text yields default(T), e.g. null for a dictionary type and 0
            // for int.
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return Serializer.Deserialize<T>(json);
        }

        public static System.Collections.Generic.Dictionary<string, object> DeserializeObject(string json)
        {
            // Empty text and a JSON null both yield an empty case-insensitive dictionary, so
            // callers always receive a dictionary. A parsed object keeps whatever key comparison
            // the serializer gives it.
            if (string.IsNullOrWhiteSpace(json)) return new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.Dictionary<string, object> result = Serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            if (result == null) return new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            return result;
        }

        public static System.Collections.Generic.Dictionary<string, object> ReadDictionary(string json)
        {
            // Behaves exactly like DeserializeObject.
            return DeserializeObject(json);
        }

        // GetString returns the value at key converted to a string; null if it is missing
        public static string GetString(System.Collections.Generic.IDictionary<string, object> source, string key)
        {
            // Also returns null for a null source or a blank key. Values convert with the current
            // culture, e.g. the number 1.5 becomes "1,5" under German settings.
            if (source == null || string.IsNullOrWhiteSpace(key) || !source.ContainsKey(key) || source[key] == null) return null;
            return System.Convert.ToString(source[key]);
        }

        // GetBool returns the value at key as a bool, parsing text if needed; false otherwise
        public static bool GetBool(System.Collections.Generic.IDictionary<string, object> source, string key)
        {
            if (source == null || string.IsNullOrWhiteSpace(key) || !source.ContainsKey(key) || source[key] == null) return false;
            object value = source[key];
            if (value is bool) return (bool)value;
            bool parsed;
            // Text such as "True" or "false" parses regardless of case, while "1" or "yes" gives
            // false.
            return bool.TryParse(System.Convert.ToString(value), out parsed) ? parsed : false;
        }

        // GetInt returns the value at key as an int, parsing text if needed; 0 otherwise
        public static int GetInt(System.Collections.Generic.IDictionary<string, object> source, string key)
        {
            if (source == null || string.IsNullOrWhiteSpace(key) || !source.ContainsKey(key) || source[key] == null) return 0;
            object value = source[key];
            if (value is int) return (int)value;
            int parsed;
            // Text such as "42" gives 42, while a fractional number such as 2.5 fails parsing and
            // gives 0.
            return int.TryParse(System.Convert.ToString(value), out parsed) ? parsed : 0;
        }
    }
}
