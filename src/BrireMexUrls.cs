/*
 * Holds the installer's fixed web and API addresses as constants and builds API endpoint addresses
 * from relative paths.
 */
using System;

namespace PriroDex.PublicInstaller
{
    internal static class BrireMexUrls
    {
        public const string PublicBaseUrl = "https://prirodex.example";
        public const string WebsiteUrl = "https://prirodex.example";
        public const string ApiBaseUrl = "https://api.prirodex.example";
        public const string ApiRoot = "https://api.prirodex.example";
        public const string SupportUrl = "https://prirodex.example/support";
        public const string NewsletterUrl = "https://prirodex.example/newsletter";
        public const string PrivacyUrl = "https://prirodex.example/datenschutz";
        public const string ImprintUrl = "https://prirodex.example/impressum";
        public const string DownloadUrl = "https://prirodex.example/download";
        public const string BetaLatestUrl = "https://api.prirodex.example/updates/beta/latest.json";

        /// <summary>
        /// Every leading slash is stripped before appending, so "/status.php" and "status.php" both
        /// give a single separator. A null path throws.
        /// </summary>
        public static string Api(string path) { return "https://api.prirodex.example/" + path.TrimStart('/'); }
        /// <summary>
        /// Same joining rule as Api, but under the beta API prefix.
        /// </summary>
        public static string BetaApi(string path) { return "https://api.prirodex.example/beta/" + path.TrimStart('/'); }
    }
}
