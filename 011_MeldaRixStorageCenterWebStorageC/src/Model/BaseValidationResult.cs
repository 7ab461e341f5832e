namespace MeldaRix.StorageCenter.Web.StorageCenter.Model
{
    /// <summary>
    /// Result of checking request input; Message tells the caller what was wrong.
    /// </summary>
    public class BaseValidationResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}
