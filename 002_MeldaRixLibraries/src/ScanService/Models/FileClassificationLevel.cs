namespace MeldaRix.Libraries.ScanService.Models
{
    /// <summary>
    /// Verdict of a classification provider: Clean/Infected from antivirus scans, Allow/Deny from DLP scans. A file
    /// that passes is Clean (Allow); one that fails is Rejected (Infected, Deny).
    /// </summary>
    public enum FileClassificationLevel
    {
        Clean,
        Allow = Clean,
        Rejected,
        Infected = Rejected,
        Deny = Rejected
    }
}
