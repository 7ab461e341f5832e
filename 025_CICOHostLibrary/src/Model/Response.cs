/*
 * Wraps a service reply: a required success flag, an optional typed result, a status code and an
 * error message. The file also defines the credentials record that SzcConfiguration fills from the
 * registry.
 */
using System.Runtime.Serialization;

namespace CICOHostLibrary.Model
{
    [DataContract]
    public class Response<T>
    {
        public Response()
        {
            Data = default(T);
        }
        [DataMember(IsRequired = true)]
        public bool Success { get; set; }

        [DataMember]
        public T Data { get; set; }

        [DataMember]
        public CICOStatusCode ciCoStatusCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }

    public class CicoServiceAccount
    {
        public string? Domain { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
    }
}
