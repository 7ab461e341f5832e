namespace MeldaRix.Libraries.ScanService.Models
{
    /// <summary>
    /// What a classification provider scans for; SfApiClient picks the bot user and the status field from it.
    /// A provider that sets nothing is a DLP provider; FileClassification is the antivirus feature.
    /// </summary>
    public enum FeatureType
    {
        DLP,
        Antivirus,
        FileClassification = Antivirus
    }
}
