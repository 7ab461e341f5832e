/*
 * Names the two ICAP scan features; Dlp and Av are aliases with equal values.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public enum IcapFeatureType
    {
        DLP,
        Antivirus,
        Dlp = DLP,
        Av = Antivirus
    }
}
