namespace MeldaRix.Libraries.ScanService.Models
{
    /// <summary>
    /// Verdict of a classification provider: Clean/Infected from antivirus scans, Allow/Deny from DLP scans.
    /// </summary>
    public enum FileClassificationLevel
    {
        Clean,
        Infected,
        Allow,
        Deny,
        Rejected
    }
}
