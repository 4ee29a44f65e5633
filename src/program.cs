/*
 * Sends the installer's account requests as JSON POSTs to one fixed HTTPS API host and turns each
 * reply into an InstallerUiResponse. Each call is appended to a temp-folder log with token and
 * password values removed. A manifest's package is fetched from one fixed download host, resuming
 * a ".download" file where it can. The package must match the manifest's size, SHA-256 and an RSA
 * signature checked against an embedded public key before its path is returned, and a cached copy
 * is reused only after the same checks. The registered cell ID is then written into two new JSON
 * files under a life root, and the selection is updated to point at them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PriroDex.PublicInstaller
{
    internal sealed class InstallerRegistrationResult
    {
        public bool Ok { get; set; }
        public string CellId { get; set; }
        public string InstallToken { get; set; }
        public string ManifestUrl { get; set; }
        public string ManifestSha256 { get; set; }
        public string ExpiresAt { get; set; }
        public string ServerTime { get; set; }
    }

    /// <summary>
    /// The package fields are checked by PayloadDownloadVerifier.RequireManifest, which demands Ok,
    /// PackageUrl, PackageSha256, Signature, SignatureAlgorithm and a PackageSize above zero; the
    /// other fields are not checked there.
    /// </summary>
    internal sealed class InstallerManifest
    {
        public bool Ok { get; set; }
        public string ReleaseId { get; set; }
        public string Channel { get; set; }
        public string Version { get; set; }
        public string PackageUrl { get; set; }
        public string PackageSha256 { get; set; }
        /// <summary>
        /// Must equal the exact byte length of the package, both for a cached file and for a
        /// finished download.
        /// </summary>
        public long PackageSize { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// Only "rsa-sha256-payload" (any letter case) passes the signature check; any other value
        /// throws before the key is used.
        /// </summary>
        public string SignatureAlgorithm { get; set; }
        public string MinBootstrapperVersion { get; set; }
    }


    internal sealed class ServerOk
    {
        public bool Ok { get; set; }
    }

    /// <summary>
    /// Each public method builds a small request dictionary and hands it to Send with its own
    /// endpoint path and step name; the step name is what ends up in the log and in the response.
    /// </summary>
    internal static class AccountRecoveryClient
    {
        public static InstallerUiResponse CheckAvailability(string baseUrl, string email, string username, string cellName)
        {
            return Send("POST", baseUrl, "/v1/installer/account/availability.php", new Dictionary<string, object>{{"email",email},{"username",username},{"cellName",cellName}}, "account-availability");
        }

        public static InstallerUiResponse LoginByIdentity(string baseUrl, string identity, string password)
        {
            return Send("POST", baseUrl, "/v1/installer/account/login-identity.php", new Dictionary<string, object>{{"identity",identity},{"password",password}}, "account-login-identity");
        }

        public static InstallerUiResponse ListCells(string baseUrl, string accountToken)
        {
            return Send("POST", baseUrl, "/v1/installer/account/cells.php", new Dictionary<string, object>{{"accountToken",accountToken}}, "account-cells");
        }

        public static InstallerUiResponse RequestPasswordReset(string baseUrl, string identity)
        {
            return Send("POST", baseUrl, "/v1/installer/account/password-reset-request.php", new Dictionary<string, object>{{"identity",identity}}, "account-password-reset-request");
        }

        public static InstallerUiResponse CompletePasswordReset(string baseUrl, string identity, string code, string password)
        {
            // The one password argument is sent as both password and passwordConfirmation, so the
            // two fields always match.
            return Send("POST", baseUrl, "/v1/installer/account/password-reset-confirm.php", new Dictionary<string, object>{{"identity",identity},{"resetCode",code},{"password",password},{"passwordConfirmation",password}}, "account-password-reset-confirm");
        }

        /// <summary>
        /// Never throws for network, HTTP or validation errors: a 2xx reply becomes Success with
        /// the parsed body, and everything else becomes Failure. Each of these outcomes is logged
        /// once under the same step and request ID.
        /// </summary>
        internal static InstallerUiResponse Send(string method, string baseUrl, string endpoint, object requestBody, string step)
        {
            // A 32-character hex GUID sent as X-Request-ID and logged. On an error reply it is
            // replaced by the server's requestId if the body has one.
            string requestId = InstallerDiagnostics.NewRequestId();
            Uri url = null;
            int statusCode = 0;
            try
            {
                // An empty or whitespace base falls back to the API host. Any other host is
                // rejected below anyway, so a different base only yields a "client-error" failure.
                string apiBase = String.IsNullOrWhiteSpace(baseUrl) ? "https://api.habitat-network.example" : baseUrl;
                Uri baseUri;
                if (!Uri.TryCreate(apiBase.TrimEnd('/') + "/", UriKind.Absolute, out baseUri))
                {
                    throw new InvalidOperationException("Ungültige API-Basis-URL.");
                }
                url = new Uri(baseUri, endpoint.TrimStart('/'));
                // The check runs on the combined URL, so a base with another scheme or host fails
                // here before any request is made.
                if (!String.Equals(url.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(url.Host, "api.habitat-network.example", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Ungültiger API-Endpunkt.");
                }
                // ORs TLS 1.2 into the process-wide protocol set without removing protocols that
                // are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Accept = "application/json";
                req.UserAgent = "PriroDex-Bootstrapper/0.1.10";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.Headers["X-Request-ID"] = requestId;
                byte[] payload = Encoding.UTF8.GetBytes(PublicJson.Serialize(requestBody));
                req.ContentLength = payload.Length;
                // ContentLength is set first because HttpWebRequest needs it before the body is
                // written to the request stream.
                using (Stream requestStream = req.GetRequestStream()) requestStream.Write(payload, 0, payload.Length);
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    // This line is reached only for success codes, since
                    // HttpWebRequest.GetResponse throws WebException for 4xx and 5xx replies.
                    statusCode = (int)response.StatusCode;
                    var responseBody = PublicJson.DeserializeObject(reader.ReadToEnd());
                    // Copies "zugangstoken" into "token" when only the former is present, so
                    // callers can read "token" for either reply form. An existing "token" is left
                    // as it is.
                    if (responseBody.ContainsKey("zugangstoken") && !responseBody.ContainsKey("token")) responseBody["token"] = responseBody["zugangstoken"];
                    InstallerDiagnostics.LogServerCall(step, url, statusCode, requestId, responseBody, null);
                    return InstallerUiResponse.Success(step, responseBody);
                }
            }
            catch (WebException ex)
            {
                // Defaults for a failure with no HTTP reply (DNS, connect, timeout). With a reply,
                // the code becomes "http-" plus the status, e.g. "http-404".
                string message = ex.Message;
                string code = "network-error";
                string serverErrorId = "";
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    statusCode = (int)response.StatusCode;
                    code = "http-" + statusCode;
                    try
                    {
                        using (Stream s = response.GetResponseStream())
                        using (var r = new StreamReader(s, Encoding.UTF8))
                        {
                            // Order matters: "fehler" sets the message first, then a nested error
                            // object's code and message override it. So a body with both keeps
                            // error.message.
                            var body = PublicJson.DeserializeObject(r.ReadToEnd());
                            if (body.ContainsKey("requestId")) requestId = Convert.ToString(body["requestId"]);
                            if (body.ContainsKey("serverErrorId")) serverErrorId = Convert.ToString(body["serverErrorId"]);
                            if (body.ContainsKey("fehler")) message = Convert.ToString(body["fehler"]);
                            if (body.ContainsKey("error") && body["error"] is Dictionary<string, object>)
                            {
                                var err = (Dictionary<string, object>)body["error"];
                                if (err.ContainsKey("code")) code = Convert.ToString(err["code"]);
                                if (err.ContainsKey("message")) message = Convert.ToString(err["message"]);
                            }
                            InstallerDiagnostics.LogServerCall(step, url, statusCode, requestId, body, code);
                        }
                    }
                    catch { InstallerDiagnostics.LogServerCall(step, url, statusCode, requestId, null, code); }
                }
                // Retryable is true when there was no HTTP reply or the status is 500 or more.
                // Example: 503 gives code "http-503", retryable; 400 gives "http-400", not
                // retryable.
                return InstallerUiResponse.Failure(step, message, code, response == null || statusCode >= 500, requestId, serverErrorId, InstallerDiagnostics.LogPath);
            }
            catch (Exception ex)
            {
                // Catches URL validation errors and any other non-web failure. The URL may still
                // be null here and is then logged as an empty string; such failures are never
                // retryable.
                InstallerDiagnostics.LogServerCall(step, url, statusCode, requestId, null, "client-error");
                return InstallerUiResponse.Failure(step, ex.Message, "client-error", false, requestId, "", InstallerDiagnostics.LogPath);
            }
        }
    }

    /// <summary>
    /// Uses the same Send as AccountRecoveryClient, so these calls get the same host check, logging
    /// and failure mapping.
    /// </summary>
    internal static class ServerRegistrationClient
    {
        public static InstallerUiResponse CreateAccount(string baseUrl, string email, string username, string country, string ageGroup, string password)
        {
            return AccountRecoveryClient.Send("POST", baseUrl, "/v1/installer/account/register.php", new Dictionary<string, object>{{"email",email},{"username",username},{"country",country},{"ageGroup",ageGroup},{"password",password}}, "account-register");
        }

        public static InstallerUiResponse CheckConfirmation(string baseUrl, string email, string code)
        {
            return AccountRecoveryClient.Send("POST", baseUrl, "/v1/installer/account/confirm.php", new Dictionary<string, object>{{"email",email},{"code",code}}, "account-confirm");
        }

        public static InstallerUiResponse Login(string baseUrl, string email, string password)
        {
            return AccountRecoveryClient.Send("POST", baseUrl, "/v1/installer/account/login.php", new Dictionary<string, object>{{"email",email},{"password",password}}, "account-login");
        }

        public static InstallerUiResponse ResendConfirmation(string baseUrl, string email, string password)
        {
            return AccountRecoveryClient.Send("POST", baseUrl, "/v1/installer/account/resend-confirmation.php", new Dictionary<string, object>{{"email",email},{"password",password}}, "account-resend-confirmation");
        }
    }

    /// <summary>
    /// Success sets Data and leaves Error null; Failure sets Error and leaves Data null. Callers
    /// should branch on Ok before reading either.
    /// </summary>
    internal sealed class InstallerUiResponse
    {
        public bool Ok { get; private set; }
        public string Step { get; private set; }
        public Dictionary<string, object> Data { get; private set; }
        public InstallerUiError Error { get; private set; }

        public static InstallerUiResponse Success(string step, Dictionary<string, object> data)
        {
            return new InstallerUiResponse { Ok = true, Step = step, Data = data };
        }

        public static InstallerUiResponse Failure(string step, string message, string code, bool retryable, string requestId, string serverErrorId, string logPath)
        {
            return new InstallerUiResponse { Ok = false, Step = step, Error = new InstallerUiError { Message = message, Code = code, Retryable = retryable, RequestId = requestId, ServerErrorId = serverErrorId, LogPath = logPath } };
        }
    }

    internal sealed class InstallerUiError
    {
        public string Message { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Set from Send: true only for failures without an HTTP reply or with a 5xx status.
        /// </summary>
        public bool Retryable { get; set; }
        public string RequestId { get; set; }
        public string ServerErrorId { get; set; }
        /// <summary>
        /// Always InstallerDiagnostics.LogPath, so a failure can point the user to the log file.
        /// </summary>
        public string LogPath { get; set; }
    }

    /// <summary>
    /// The installer's log under the temp folder, one JSON record a line. Values of keys that name a
    /// token or a password are written as removed.
    /// </summary>
    internal static class InstallerDiagnostics
    {
        /// <summary>
        /// Serialises appends so that records from concurrent calls in this process do not
        /// interleave within a line.
        /// </summary>
        private static readonly object Gate = new object();
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "PriroDex-PublicInstaller.log");

        public static string NewRequestId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static void LogServerCall(string step, Uri url, int statusCode, string requestId, Dictionary<string, object> body, string code)
        {
            // Only the body goes through Redact. The response dictionary given back to the caller
            // keeps its original values, because Redact builds copies.
            Write(new Dictionary<string, object> { { "kind", "server-call" }, { "step", step }, { "url", url == null ? "" : url.ToString() }, { "status", statusCode }, { "requestId", requestId }, { "code", code ?? "" }, { "body", Redact(body) } });
        }

        public static void Write(object record)
        {
            // Each record is one line: an ISO 8601 UTC timestamp, a space, then the serialised
            // JSON.
            string line = DateTime.UtcNow.ToString("o") + " " + PublicJson.Serialize(record) + Environment.NewLine;
            // Logging never breaks the step it describes.
            try { lock (Gate) File.AppendAllText(LogPath, line, PublicRuntimeSupport.Utf8NoBom); } catch { }
        }

        /// <summary>
        /// Walks nested dictionaries and lists and copies them. A key containing "token" or
        /// "password" in any letter case gets "[entfernt]" instead of its value. Example:
        /// {"accountToken":"x","cells":[{"name":"a"}]} becomes
        /// {"accountToken":"[entfernt]","cells":[{"name":"a"}]}.
        /// </summary>
        private static object Redact(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map != null)
            {
                var copy = new Dictionary<string, object>();
                foreach (var entry in map)
                {
                    string key = entry.Key.ToLowerInvariant();
                    copy[entry.Key] = key.Contains("token") || key.Contains("password") ? "[entfernt]" : Redact(entry.Value);
                }
                return copy;
            }
            var list = value as System.Collections.IEnumerable;
            // Strings are enumerable but are returned as they are; other sequences become lists of
            // redacted items.
            if (list != null && !(value is string)) return list.Cast<object>().Select(Redact).ToList();
            return value;
        }
    }

    /// <summary>
    /// What the server registration gave this install, handed from the package check to the steps
    /// behind it.
    /// </summary>
    internal sealed class RegisteredInstallationPlan
    {
        /// <summary>
        /// VerifySignature and the null-state writer rely on the manifest and the registration's
        /// CellId respectively; the writer throws if Registration is null.
        /// </summary>
        public InstallerRegistrationResult Registration { get; set; }
        public InstallerManifest Manifest { get; set; }
        public string InstallationId { get; set; }
        public string DeviceId { get; set; }
    }

    internal static class PayloadSigningPublicKey
    {
        public const string MissingPayloadSigningPublicKeyMarker = "REPLACE_WITH_BRIREMEX_PUBLIC_PACKAGE_SIGNING_KEY";
        public const string EmbeddedPayloadSigningPublicKeyXml = "<RSAKeyValue><Modulus>73tbYDhndLQ+nBeMHZcO+y+RKvM5z0f45xMMEEk1FvVhwkilav833WZa89oKyVUV7MEM/BJ/TqUPNj1MrUZMz8lMOD/BEr6BxLUEAus6Ty9lu/VuZtcFjPPmWFV++1i/7ofQwkFOEYIf0jy7MjPBSB0VdtX7OXVTFDDpnjKlFPpH1CXCzmxWVd7oDWuWsQ3Yqa632Laxew4HgpsCS9KLQ6hFLvHt24cvkJR30mZkrSaDfgdN1aBXuMwn+Ve9OJ/EcrMRi1OJUc6F1WCRW5ydgXeMzGZ9GZFRsERa3djGIIise3a4VIivwzv2YREyqpMidpxMUnmYz7GPC/FBNBtUOKt8I+pa2h4XnK6kvU1a0Ouq8U9CXkbUYBDygi/WhivWl4WQ1kQFhKNaNRo2abir56tw+GDYuasjXCIGGqK9IqFGbTE3pI9ByOA0IFSoGojB1vErCpHvZGRXHwd2NVNxLqTjg1NHRNY2OAsn7mhXx62V06lqD3laElOp7BUuY6i/nnMM/28zprhZMICW62u06M4lddPyPCBmVynqqFhueaEx+j786yPSsje+ejQ070vizO61Nin8epdx7JxM0aq0ZScUmbxIENIG0mkxTc6gZG64t1LGdn/MXHA7BSqg5sexRGsrk3GV9vC+L025nAJjVlxasCr8XPmOfNw7PHxPCN0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// The key counts as usable only if it is non-blank, lacks the marker string, has
        /// RSAKeyValue, Modulus and Exponent elements and has no &lt;P&gt; element, so key XML
        /// carrying private RSA parts is refused.
        /// </summary>
        public static bool IsConfigured
        {
            get
            {
                return !String.IsNullOrWhiteSpace(EmbeddedPayloadSigningPublicKeyXml)
                    && !EmbeddedPayloadSigningPublicKeyXml.Contains(MissingPayloadSigningPublicKeyMarker)
                    && EmbeddedPayloadSigningPublicKeyXml.Contains("<RSAKeyValue>")
                    && EmbeddedPayloadSigningPublicKeyXml.Contains("<Modulus>")
                    && EmbeddedPayloadSigningPublicKeyXml.Contains("<Exponent>")
                    && !EmbeddedPayloadSigningPublicKeyXml.Contains("<P>");
            }
        }
    }

    /// <summary>
    /// The cancellation callback is polled before the request and before each read. Cancelling
    /// leaves the partial ".download" file so the next run can resume it.
    /// </summary>
    internal sealed class PayloadDownloadVerifier
    {
        private const string DownloadHost = "download.packagehub.example";
        private readonly Func<bool> cancellationRequested;
        public PayloadDownloadVerifier(Func<bool> cancellationRequested = null)
        {
            // A null callback is replaced by one that always returns false, so the download then
            // can't be cancelled.
            this.cancellationRequested = cancellationRequested ?? (() => false);
        }

        /// <summary>
        /// Returns a path only after size, hash and signature have all passed. On any failure it
        /// throws and no path is returned.
        /// </summary>
        public string DownloadAndVerify(InstallerManifest manifest, string targetDirectory, Action<string> progress = null)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (String.IsNullOrWhiteSpace(targetDirectory)) throw new ArgumentException("targetDirectory fehlt.");
            RequireManifest(manifest);

            Directory.CreateDirectory(targetDirectory);
            Uri uri = RequireDownloadUri(manifest.PackageUrl);
            // The file name comes from the URL path alone. Example: ".../releases/pkg-1.zip?x=1"
            // gives "pkg-1.zip", so the query string never reaches the disk name.
            string fileName = Path.GetFileName(uri.LocalPath);
            if (String.IsNullOrWhiteSpace(fileName)) throw new InvalidOperationException("Paket-URL enthält keinen Dateinamen.");

            string payloadPath = Path.Combine(targetDirectory, fileName);
            // A cached file is reused only if all three checks pass. Any exception, including a
            // read error, deletes it and falls through to a fresh download.
            if (File.Exists(payloadPath))
            {
                try
                {
                    var info = new FileInfo(payloadPath);
                    if (info.Length != manifest.PackageSize) throw new InvalidOperationException("Cache-Größe stimmt nicht.");
                    VerifySha256(payloadPath, manifest.PackageSha256);
                    VerifySignatureFailClosed(payloadPath, manifest);
                    if (progress != null) progress("Das bereits sicher geprüfte Programmpaket wird wiederverwendet.");
                    return payloadPath;
                }
                catch
                {
                    try { File.Delete(payloadPath); } catch {}
                }
            }

            // The downloaded file is checked again here, because DownloadFile only compares its
            // size.
            DownloadFile(uri, payloadPath, manifest.PackageSize, progress);
            VerifySha256(payloadPath, manifest.PackageSha256);
            VerifySignatureFailClosed(payloadPath, manifest);
            return payloadPath;
        }

        private static void RequireManifest(InstallerManifest manifest)
        {
            if (!manifest.Ok) throw new InvalidOperationException("Manifest ist nicht erfolgreich.");
            if (String.IsNullOrWhiteSpace(manifest.PackageUrl)) throw new InvalidOperationException("Manifest enthält keine Paket-URL.");
            if (String.IsNullOrWhiteSpace(manifest.PackageSha256)) throw new InvalidOperationException("Manifest enthält keinen Paket-Hash.");
            if (manifest.PackageSize <= 0) throw new InvalidOperationException("Manifest enthält keine gültige Paketgröße.");
            if (String.IsNullOrWhiteSpace(manifest.Signature)) throw new InvalidOperationException("Manifest enthält keine Paket-Signatur.");
            if (String.IsNullOrWhiteSpace(manifest.SignatureAlgorithm)) throw new InvalidOperationException("Manifest enthält keinen Signaturalgorithmus.");
        }

        private static Uri RequireDownloadUri(string packageUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(packageUrl, UriKind.Absolute, out uri)) throw new InvalidOperationException("Ungültige Paket-URL.");
            if (!String.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Paket-Download muss HTTPS verwenden.");
            if (!String.Equals(uri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Paket-Download muss von download.packagehub.example kommen.");
            return uri;
        }

        /// <summary>
        /// Writes to targetPath + ".download" and moves it onto targetPath only when its length
        /// equals expectedSize.
        /// </summary>
        private void DownloadFile(Uri uri, string targetPath, long expectedSize, Action<string> progress)
        {
            ThrowIfCancellationRequested();
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string temp = targetPath + ".download";
            long resumeFrom = File.Exists(temp) ? new FileInfo(temp).Length : 0;
            // A partial file longer than the manifest size can't be resumed, so it is discarded
            // and the download starts from byte 0.
            if (resumeFrom < 0 || (expectedSize > 0 && resumeFrom > expectedSize))
            {
                File.Delete(temp);
                resumeFrom = 0;
            }
            // File.Move fails if the destination exists, so any old target is removed before the
            // final move.
            if (File.Exists(targetPath)) File.Delete(targetPath);

            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = "GET";
            req.UserAgent = "PriroDex-Bootstrapper/0.1.10";
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            // Example: 40 MiB already in the temp file asks the server for the bytes from 40 MiB
            // onward.
            if (resumeFrom > 0) req.AddRange(resumeFrom);

            using (var response = (HttpWebResponse)req.GetResponse())
            {
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                    throw new InvalidOperationException("Payload-Download fehlgeschlagen: " + response.StatusCode);
                // A resume counts only if the server answers 206. A plain 200 sends the whole
                // file, so the temp is recreated from zero instead of appended to.
                bool resumed = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) resumeFrom = 0;

                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(temp, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    var elapsed = Stopwatch.StartNew();
                    long received = resumeFrom;
                    // The manifest size wins. Otherwise the total is the resume offset plus
                    // Content-Length, and 0 means unknown.
                    long total = expectedSize > 0 ? expectedSize : (response.ContentLength > 0 ? resumeFrom + response.ContentLength : 0);
                    // Starting at -2000 ms means the first chunk already meets the one-second gap.
                    // After that, reports come at most once per second, plus one before and one
                    // after the loop.
                    long lastProgress = -2000;
                    ReportDownloadProgress(progress, received, total, elapsed.Elapsed);
                    while (true)
                    {
                        ThrowIfCancellationRequested();
                        int read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                        received += read;
                        if (elapsed.ElapsedMilliseconds - lastProgress >= 1000)
                        {
                            lastProgress = elapsed.ElapsedMilliseconds;
                            ReportDownloadProgress(progress, received, total, elapsed.Elapsed);
                        }
                    }
                    ReportDownloadProgress(progress, received, total, elapsed.Elapsed);
                }
            }

            var info = new FileInfo(temp);
            // On a mismatch the temp file is left in place: a next run resumes it if it is shorter
            // than expected and discards it if it is longer.
            if (expectedSize > 0 && info.Length != expectedSize) throw new InvalidOperationException("Payload-Größe stimmt nicht mit Manifest überein.");
            File.Move(temp, targetPath);
        }

        private void ThrowIfCancellationRequested()
        {
            if (cancellationRequested()) throw new OperationCanceledException("Der Vorgang wurde auf Wunsch beendet. Der bereits geladene Teil bleibt für eine sichere Fortsetzung erhalten.");
        }

        private static void ReportDownloadProgress(Action<string> progress, long received, long total, TimeSpan elapsed)
        {
            if (progress == null) return;
            double mibReceived = received / 1048576.0;
            double mibTotal = total > 0 ? total / 1048576.0 : 0;
            // Percent is capped at 100, and 0 is shown when the total is unknown.
            double percent = total > 0 ? Math.Min(100, received * 100.0 / total) : 0;
            // The elapsed time is floored at 1 ms so the speed division never divides by zero on
            // the first report.
            double seconds = Math.Max(0.001, elapsed.TotalSeconds);
            double speed = mibReceived / seconds;
            string remaining = "unbekannt";
            if (total > 0 && speed > 0.001 && received < total)
            {
                // Example: 50 of 200 MiB received at 5 MiB/s leaves 150 / 5 = 30 s, shown as
                // "00:30". From one hour on the hours are shown too, as in "1:30:00".
                double left = (total - received) / 1048576.0 / speed;
                remaining = TimeSpan.FromSeconds(left).ToString(left >= 3600 ? "h\\:mm\\:ss" : "mm\\:ss", CultureInfo.InvariantCulture);
            }
            // Example output: "Download: 50.0/200.0 MiB (25.0%), 5.0 MiB/s, Restzeit ca. 00:30".
            progress(String.Format(CultureInfo.InvariantCulture, "Download: {0:0.0}/{1:0.0} MiB ({2:0.0}%), {3:0.0} MiB/s, Restzeit ca. {4}", mibReceived, mibTotal, percent, speed, remaining));
        }

        private static void VerifySha256(string path, string expectedHex)
        {
            // Throws before hashing if the manifest hash is missing or malformed.
            string expected = NormalizeHex(expectedHex);
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                string actual = ToHex(sha.ComputeHash(stream));
                if (!String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Payload-Hash stimmt nicht mit Manifest überein.");
            }
        }

        /// <summary>
        /// Fails closed: a wrong algorithm name, an unusable key, a signature that is not valid
        /// Base64 or a failed check all throw.
        /// </summary>
        private static void VerifySignatureFailClosed(string payloadPath, InstallerManifest manifest)
        {
            if (!String.Equals(manifest.SignatureAlgorithm, "rsa-sha256-payload", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Nicht unterstützter Payload-Signaturalgorithmus: " + manifest.SignatureAlgorithm);

            string publicKeyXml = PackageSigningPublicKeyXml();
            if (!PayloadSigningPublicKey.IsConfigured)
                throw new InvalidOperationException("Paket-Signaturprüfung ist fail-closed: öffentlicher RSA-Payload-Prüfschlüssel fehlt.");

            byte[] signature = Convert.FromBase64String(manifest.Signature);
            byte[] payloadHash;
            using (SHA256 sha = SHA256.Create())
            using (var stream = new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file is hashed again here rather than reusing VerifySha256's result, and the
                // RSA check runs on this digest.
                payloadHash = sha.ComputeHash(stream);
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                // RSACryptoServiceProvider.VerifyHash checks a PKCS#1 v1.5 signature over the
                // given SHA-256 digest, identified by its OID.
                bool ok = rsa.VerifyHash(payloadHash, CryptoConfig.MapNameToOID("SHA256"), signature);
                if (!ok) throw new InvalidOperationException("Payload-Signatur ungültig.");
            }
        }

        private static string PackageSigningPublicKeyXml()
        {
            return PayloadSigningPublicKey.EmbeddedPayloadSigningPublicKeyXml;
        }

        private static string NormalizeHex(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Hash fehlt.");
            string normalized = value.Trim();
            // Accepts an optional "sha256:" prefix, spaces, dashes and any letter case. Example:
            // "SHA256:AB-CD…" becomes "abcd…", and it must end up as 64 characters.
            if (normalized.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring("sha256:".Length);
            normalized = normalized.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            if (normalized.Length != 64) throw new InvalidOperationException("SHA-256-Hash hat falsche Länge.");
            return normalized;
        }

        internal static string ToHex(byte[] bytes)
        {
            // Two lowercase hex digits per byte, e.g. 0x0F becomes "0f", giving 64 characters for
            // a SHA-256 digest.
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }

    /// <summary>
    /// Schreibt ausschließlich ein registriertes Nullzustands-Minimum.
    /// Echte Lebensdaten werden hier bewusst nicht importiert.
    /// </summary>
    internal sealed class RegisteredNullStateWriter
    {
        /// <summary>
        /// Refuses a life root that already has either file, so an existing cell is never
        /// overwritten. The selection's CellId and CellIdentityPath are set only after both files
        /// are written.
        /// </summary>
        public void Write(string lifeRoot, InstallSelection selection, RegisteredInstallationPlan plan)
        {
            if (String.IsNullOrWhiteSpace(lifeRoot)) throw new ArgumentException("lifeRoot fehlt.");
            if (selection == null) throw new ArgumentNullException("selection");
            if (plan == null || plan.Registration == null) throw new InvalidOperationException("Registrierungsdaten fehlen.");
            if (String.IsNullOrWhiteSpace(plan.Registration.CellId)) throw new InvalidOperationException("Registrierte Cell-ID fehlt.");

            // The ID is trimmed once and the same value goes into both files and into the
            // selection.
            string cellId = plan.Registration.CellId.Trim();
            Directory.CreateDirectory(lifeRoot);

            string identityPath = Path.Combine(lifeRoot, "cell-identity.json");
            string nullStatePath = Path.Combine(lifeRoot, "genesis-nullstate.json");
            if (File.Exists(identityPath)) throw new InvalidOperationException("Ziel enthält bereits eine Cell-Identität.");
            if (File.Exists(nullStatePath)) throw new InvalidOperationException("Ziel enthält bereits einen Genesis-Nullzustand.");

            var identity = new Dictionary<string, object>();
            identity["cellId"] = cellId;
            identity["cellPublicName"] = selection.CellPublicName;
            identity["cellRequestedName"] = selection.CellRequestedName;
            // Each file takes its own UtcNow reading, so the two timestamps may differ slightly.
            identity["createdAtUtc"] = DateTime.UtcNow.ToString("o");
            identity["source"] = "server-registration";
            identity["localStateKind"] = "registered-nullstate";

            var nullState = new Dictionary<string, object>();
            nullState["cellId"] = cellId;
            nullState["boundToServerRegistration"] = true;
            nullState["createdAtUtc"] = DateTime.UtcNow.ToString("o");
            nullState["machineProbeRequired"] = true;
            nullState["lifeDataImported"] = false;
            nullState["previousCellId"] = null;

            WriteUtf8Json(identityPath, identity);
            WriteUtf8Json(nullStatePath, nullState);

            selection.CellId = cellId;
            selection.CellIdentityPath = identityPath;
        }

        private static void WriteUtf8Json(string path, object value)
        {
            string json = PublicJson.Serialize(value);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }
    }
}
