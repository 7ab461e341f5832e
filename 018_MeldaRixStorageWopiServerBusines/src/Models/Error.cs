namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Models
{
    /// <summary>
    /// The error part of a response body.
    /// </summary>
    public class Error
    {
        public string Code { get; set; }
    }
}
