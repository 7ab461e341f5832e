namespace EncryptionService.Constants.Enums
{
    /// <summary>
    /// Outcome of an enqueue pass.
    /// </summary>
    public enum EncryptionStatus
    {
        Paused,
        Error,
        Completed,
        InProgress
    }
}
