/*
 * Collects the choices and entries gathered during the installer flow in one mutable object: mode
 * and install action, target directories, startup and resource profile, consents, sensor and
 * federation toggles, account and cell details, and federation progress values. Nothing here
 * validates or links the fields. The path fields from RootPath to StagingPath start null, while
 * the remaining fields start as fixed strings, empty strings, false or zero.
 */
using System.Collections.Generic;

namespace PriroDex.PublicInstaller
{
    internal sealed class InstallSelection
    {
        /// <summary>
        /// Mode defaults to "verbund" and InstallAction to "new"; none of the directory paths has a
        /// default.
        /// </summary>
        public string Mode = "verbund"; public string InstallAction = "new"; public string RootPath; public string ProgramPath; public string LifePath;
        public string RuntimePath; public string LogsPath; public string UpdatePath; public string DiagnosticsPath; public string BackupPath;
        public string CachePath; public string StagingPath; public string Startup = "windows"; public string ResourceProfile = "balanced";
        public bool TermsAccepted; public bool PrivacyRead; public bool BetaAccepted; public bool AdultConfirmed;
        public bool InstallConfirmed; public bool DeferredFederation = false; public bool AdvancedOptionsVisible = false; public bool CreateShortcuts = true;
        /// <summary>
        /// The dictionary references are readonly, but their entries can be added and changed. Both
        /// start empty with the default case-sensitive key comparison.
        /// </summary>
        public readonly Dictionary<string, bool> Sensors = new Dictionary<string, bool>();
        public readonly Dictionary<string, bool> Federation = new Dictionary<string, bool>();

        /// <summary>
        /// Same rule as the dictionaries above: a fixed instance with mutable, initially empty,
        /// case-sensitive entries.
        /// </summary>
        public readonly Dictionary<string, string> Account = new Dictionary<string, string>();
        /// <summary>
        /// Starts as "not_started"; the class itself never changes it.
        /// </summary>
        public string FederationState = "not_started";
        public string AccountEmail = "";
        public string AccountUsername = "";
        public string AccountCountry = "";
        public string AccountAgegroup = "";
        public string AccountPassword = "";
        public string AccountPassword2 = "";
        public string AccountConfirmationToken = "";
        public string AccountSessionToken = "";
        public int AccountExistingCellCount = 0;
        public string AccountFirstName = "";
        public string AccountLastName = "";
        public string AccountStreet = "";
        public string AccountHouseNumber = "";
        public string AccountPostalCode = "";
        public string AccountCity = "";
        public string AccountPreferredLocale = "";

        public string CellRequestedName = "";
        public string CellPublicName = "";
        public string CellId = "";
        public string SelectedServerCellId = "";
        public string SelectedServerCellStatus = "";
        public bool CommunityConsent = false;
        public bool NewsletterConsent = false;
        public bool ResearchConsent = false;
        public string VoluntaryBirthDate = "";
        public string VoluntaryTechExperience = "";
        public string VoluntaryPcUsage = "";
        public string VoluntaryProjectInterest = "";
        public string FederationResumePath = "";
        public string CellIdentityPath = "";
        public string InstallationIdentityPath = "";
        public string InstallationszugangPath = "";
        public string FederationIdempotencyKey = "";
        public string ChallengeId = "";
        public string ChallengeSignature = "";
        public string FederationStatus = "";
        /// <summary>
        /// Starts at zero; no code in this class increments it.
        /// </summary>
        public int RetryCount = 0;
    }
}
