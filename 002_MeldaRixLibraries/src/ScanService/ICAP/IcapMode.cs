namespace MeldaRix.Libraries.ScanService.ICAP
{
    /// <summary>
    /// Operation mode of the ICAP client: REQMOD or RESPMOD.
    /// </summary>
    public enum IcapMode
    {
        requestModification,
        responseModification
    }
}
