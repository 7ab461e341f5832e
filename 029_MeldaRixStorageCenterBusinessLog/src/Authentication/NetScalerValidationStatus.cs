namespace MeldaRix.StorageCenter.BusinessLogic.Authentication
{
    /// <summary>
    /// Outcome of checking a request signed for NetScaler in-path authentication.
    /// </summary>
    public enum NetScalerValidationStatus
    {
        Valid,
        MissingParameters,
        SecretUnavailable,
        InvalidSignature
    }
}
