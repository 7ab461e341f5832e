namespace MeldaRix.Libraries.Common.Models
{
    /// <summary>
    /// Envelope of the JSON replies of the queue service and the v1 API:
    /// {"error":false,"value":...} or {"error":true,"errorMessage":"...","errorCode":n}.
    /// </summary>
    public class MeldaRixApiResponse<T>
    {
        public bool Error { get; set; }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }

        public T Value { get; set; }
    }
}
