/*
 * Holds two plain data records: the outcome of an install (cell, paths, action taken) and the
 * findings about an installation already present, as flags plus descriptive strings.
 */
namespace PriroDex.PublicInstaller
{
    internal sealed class InstallResult
    {
        public string CellId; public string InstallationPath; public string LogPath; public string Action;
    }
    internal sealed class ExistingInstallationInfo
    {
        public bool HasAnyInstallation; public bool HasValidCell; public bool IsIncomplete; public bool NeedsRepair; public bool HasGenesis; public bool HasHabitat; public bool HasSecretsDirectory;
        public bool HasInstallationToken; public bool HasProgram; public bool HasRunningProcesses; public bool PipeReachable; public bool HasInterruptedUpdate;
        /// <summary>
        /// Classification starts as "none" and every string field starts empty rather than null, so
        /// readers can use them without null checks until something fills them.
        /// </summary>
        public string Classification = "none"; public string CellId = ""; public string InstallationId = ""; public string CellName = ""; public string InstalledVersion = "";
        public string ProductLayout = ""; public string DataPath = ""; public string GenesisPath = ""; public string HabitatPath = ""; public string TokenPath = ""; public string RuntimeState = ""; public string LastRuntimeTick = ""; public string Message = "";
    }
}
