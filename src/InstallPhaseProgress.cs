/*
 * Carries one installer phase's progress record: which phase out of how many, its status, its
 * duration, its message and error details, and its start and end texts, tagged with a fixed
 * contract string.
 */
namespace PriroDex.PublicInstaller
{
    internal sealed class InstallPhaseProgress
    {
        public string Contract = "prirodex.installer-phase.v1";
        public string PhaseId = "";
        public int PhaseNumber;
        public int PhaseCount;
        public string Phase = "";
        public string Status = "started";
        public long DurationMs;
        public string Message = "";
        public string ErrorCode = "";
        public string LastTechnicalStep = "";
        public string StartedAt = "";
        public string EndedAt = "";
    }
}
