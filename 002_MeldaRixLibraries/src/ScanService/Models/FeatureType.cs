namespace MeldaRix.Libraries.ScanService.Models
{
    /// <summary>
    /// What a classification provider scans for; SfApiClient picks the bot user and the status field from it.
    /// </summary>
    public enum FeatureType
    {
        FileClassification,
        Antivirus,
        DLP
    }
}
