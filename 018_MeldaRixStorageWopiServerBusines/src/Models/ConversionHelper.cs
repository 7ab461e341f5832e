/*
 * Casts a raw integer to HttpStatusCode with no range check, so numbers outside the enum pass
 * through unchanged.
 */
using System.Net;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Models
{
    public static class ConversionHelper
    {
        public static HttpStatusCode GetHttpStatusCode(int statusCode)
        {
            return (HttpStatusCode)statusCode;
        }
    }
}
