namespace MeldaRix.Libraries.StorageCenter.Utilities
{
    /// <summary>
    /// The queue request parameters whose values are checked by the input validator; the member
    /// names appear in the error message.
    /// </summary>
    public enum QueueParameter
    {
        qId,
        itemID
    }
}
