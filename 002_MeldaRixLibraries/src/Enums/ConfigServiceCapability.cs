namespace MeldaRix.Libraries.Enums
{
    /// <summary>
    /// What a config service offers (its api/Capabilities answer).
    /// </summary>
    public enum ConfigServiceCapability
    {
        EdgeServer,
        SignedMutations
    }
}
