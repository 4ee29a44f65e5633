using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PriroDex.PublicInstaller
{
    // Windows DPAPI-backed store for the installation access key.
    // Secrets are encrypted with the current Windows account context; only
    // non-secret metadata is written as JSON next to the encrypted file.
    internal sealed class SecureCredentialStore
    {
        private const string Entropy = "prirodex-verbund-v1";
        private const string ProtectedExtension = ".dpapi";
        private const string MetaExtension = ".json";

        // Protects an installation access string and writes it with DPAPI to <basePath>.dpapi.
        // Returns true on success. Writes a non-secret metadata JSON next to the file.
        public static bool ProtectInstallationAccess(string installationAccess, string cellId, string installationId, string deviceId, string apiBaseUrl, string basePath)
        {
            // All six inputs are required; a blank one returns false before anything is written to
            // disk.
            if (string.IsNullOrWhiteSpace(installationAccess) || string.IsNullOrWhiteSpace(cellId) ||
                string.IsNullOrWhiteSpace(installationId) || string.IsNullOrWhiteSpace(deviceId) ||
                string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(basePath)) return false;

            try
            {
                // The secret must not appear in the file path
                if (basePath.ToLowerInvariant().Contains(installationAccess.ToLowerInvariant())) return false;

                string encPath = basePath + ProtectedExtension;
                string metaPath = basePath + MetaExtension;

                byte[] plain = Encoding.UTF8.GetBytes(installationAccess);
                // DPAPI entropy must match between Protect and Unprotect; changing Entropy makes
                // every existing blob unreadable.
                byte[] entropy = Encoding.UTF8.GetBytes(Entropy);
                // CurrentUser scope means only the same Windows user can decrypt the blob.
                byte[] protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);

                File.WriteAllBytes(encPath, protectedBytes);
                // SetAttributes runs after the write, so an exception here triggers the catch and
                // removes the file just written.
                File.SetAttributes(encPath, FileAttributes.Temporary | FileAttributes.Encrypted);

                // Non-secret metadata
                Dictionary<string, object> meta = new Dictionary<string, object>
                {
                    { "contract", "prirodex-installation-meta.v1" },
                    { "cellId", cellId }, { "installationId", installationId }, { "deviceId", deviceId }, { "apiBaseUrl", apiBaseUrl },
                    { "protocolVersion", 1 }, { "protectedAt", DateTime.UtcNow.ToString("o") }, { "status", "created" }
                };
                // Written without a BOM; the reader decodes this file as UTF-8.
                File.WriteAllText(metaPath, PublicJson.Serialize(meta), PublicRuntimeSupport.Utf8NoBom);
                File.SetAttributes(metaPath, FileAttributes.Normal);

                return true;
            }
            catch
            {
                // Best-effort rollback: remove any partial artifacts so no half-written secret remains
                try { if (File.Exists(basePath + ProtectedExtension)) File.Delete(basePath + ProtectedExtension); } catch { }
                // Cleanup does not check which step failed, so an existing pair at this base path
                // is removed too.
                try { if (File.Exists(basePath + MetaExtension)) File.Delete(basePath + MetaExtension); } catch { }
                return false;
            }
        }

        // Unprotects the installation access string from <basePath>.dpapi.
        // The caller provides cellId and installationId, which must match the metadata.
        // Returns null on any integrity or context failure.
        public static string UnprotectInstallationAccess(string basePath, string cellId, string installationId)
        {
            // A null cellId or installationId throws at the comparison below and ends up returning
            // null through the catch.
            if (string.IsNullOrWhiteSpace(basePath)) return null;

            try
            {
                string encPath = basePath + ProtectedExtension;
                string metaPath = basePath + MetaExtension;

                if (!File.Exists(encPath) || !File.Exists(metaPath)) return null;

                Dictionary<string, object> meta = PublicJson.DeserializeObject(File.ReadAllText(metaPath, Encoding.UTF8));
                if (meta == null) return null;
                if (!meta.ContainsKey("cellId") || !meta.ContainsKey("installationId")) return null;

                string storedCellId = meta["cellId"] as string;
                string storedInstallationId = meta["installationId"] as string;
                if (string.IsNullOrEmpty(storedCellId) || string.IsNullOrEmpty(storedInstallationId)) return null;
                // Ordinal, case-sensitive comparison against the metadata, so a mismatch in case
                // also fails.
                if (!cellId.Equals(storedCellId) || !installationId.Equals(storedInstallationId)) return null;

                byte[] protectedBytes = File.ReadAllBytes(encPath);
                byte[] entropy = Encoding.UTF8.GetBytes(Entropy);
                byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                string installationAccess = Encoding.UTF8.GetString(plain);

                // Decrypted values shorter than 32 characters or containing the entropy text are
                // rejected as null.
                if (installationAccess.Contains(Entropy)) return null;
                if (installationAccess.Length < 32) return null;

                return installationAccess;
            }
            catch
            {
                return null;
            }
        }

        // Returns true when the .dpapi + .json pair exists at the base path
        public static bool Exists(string basePath)
        {
            // True only when both files exist; one file alone counts as absent.
            return File.Exists(basePath + ProtectedExtension) && File.Exists(basePath + MetaExtension);
        }

        // Deletes both the encrypted blob and the metadata sidecar
        public static void Delete(string basePath)
        {
            // Deletion errors are swallowed, so a locked file can remain without the caller
            // knowing.
            try { if (File.Exists(basePath + ProtectedExtension)) File.Delete(basePath + ProtectedExtension); } catch { }
            try { if (File.Exists(basePath + MetaExtension)) File.Delete(basePath + MetaExtension); } catch { }
        }

        // Scans a directory recursively for any file whose content contains the given token as plaintext
        public static int CountPlainTextTokens(string directory, string token)
        {
            if (string.IsNullOrWhiteSpace(token) || !Directory.Exists(directory)) return 0;

            int count = 0;
            string lowerToken = token.ToLowerInvariant();
            // Loads every file under the directory fully into memory as UTF-8 text; unreadable
            // files are skipped.
            foreach (string file in Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    string content = File.ReadAllText(file, Encoding.UTF8);
                    // Counts files, not occurrences: a file holding the token twice adds one.
                    if (content.ToLowerInvariant().Contains(lowerToken)) count++;
                }
                catch { }
            }
            return count;
        }

        // Confirms that DPAPI CurrentUser scope works in this runtime environment
        public static bool TestCurrentUserScope(string testToken, string basePath)
        {
            if (string.IsNullOrWhiteSpace(testToken) || string.IsNullOrWhiteSpace(basePath)) return false;
            try
            {
                // Uses fixed test identifiers; anything already stored at basePath is overwritten.
                if (!ProtectInstallationAccess(testToken, "cell-test", "installation-test", "device-test", "https://test.example.test", basePath)) return false;
                string recovered = UnprotectInstallationAccess(basePath, "cell-test", "installation-test");
                // Fails when the token is shorter than 32 characters, because Unprotect rejects
                // such values.
                if (string.IsNullOrWhiteSpace(recovered) || !recovered.Equals(testToken)) return false;
                // Test files are removed on success; when the round trip fails they are left in
                // place, since the catch only runs on exceptions.
                Delete(basePath);
                return true;
            }
            catch
            {
                try { Delete(basePath); } catch { }
                return false;
            }
        }
    }
}
