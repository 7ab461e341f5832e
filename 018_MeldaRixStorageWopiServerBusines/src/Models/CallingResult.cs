namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Models
{
    /// <summary>
    /// Outcome of a check or a service call: whether it succeeded and the HTTP status (as a number) to answer with.
    /// </summary>
    public class CallingResult
    {
        public bool Status { get; set; }
        public int StatusCode { get; set; }
        public Error Error { get; set; }
    }

    /// <summary>
    /// A <see cref="CallingResult"/> carrying the value to send back on success.
    /// </summary>
    public class CallingResult<T> : CallingResult
    {
        public T Result { get; set; }
    }
}
