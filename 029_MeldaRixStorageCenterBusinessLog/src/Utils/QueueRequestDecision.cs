namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    /// <summary>
    /// Outcome of QueueRequestPolicy.Evaluate for one queue request.
    /// </summary>
    public enum QueueRequestDecision
    {
        Allowed,
        MethodNotAllowed,
        UnsupportedMediaType
    }
}
