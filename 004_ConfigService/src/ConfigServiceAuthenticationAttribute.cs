/*
 * Guards Web API actions by checking a signature in the query parameter h against a hash of the
 * request address that comes before it, and by refusing POST and PUT calls on a server that is not
 * the primary config server. These checks run only when Utils.ValidateRequests is set. A signer
 * using a hashed pass phrase is tried first, then one using the plain pass phrase. Any failure
 * ends the call with 403 Forbidden.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.ConfigService;
using MeldaRix.Libraries.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace ConfigService
{
    public class ConfigServiceAuthenticationAttribute : ActionFilterAttribute
    {
        private readonly ILogger<ConfigServiceAuthenticationAttribute> _logger = new SzcLogger<ConfigServiceAuthenticationAttribute>();

        /// <summary>
        /// Each read constructs a new signer instance.
        /// </summary>
        private ConfigServiceUrlSignerUsingPassPhrase _configServiceUrlSignerUsingPassPhrase
        {
            get
            {
                return new ConfigServiceUrlSignerUsingPassPhrase();
            }
        }

        private ConfigServiceUrlSignerUsingHashedPassPhrase _configServiceUrlSignerUsingHashedPassPhrase
        {
            get
            {
                return new ConfigServiceUrlSignerUsingHashedPassPhrase();
            }
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Starts true so that every request passes untouched when request validation is
            // switched off.
            var isValid = true;

            if (Utils.ValidateRequests)
            {

                int index = 0;

                // The query-string reader decodes the value, so a '+' in the signature arrives as
                // a space; this is undone below.
                var hash = HttpContext.Current.Request.QueryString["h"];

                // Lowercased, so the address that is hashed is the lowercase form of the full
                // request URL.
                var queryUrl = HttpContext.Current.Request.Url.ToString().ToLower();

                if (String.IsNullOrEmpty(hash))
                {
                    _logger.LogError("OnActionExecuting - Hash on query string is empty");
                    isValid = false;
                }

                if (isValid)
                {

                    // Restores the '+' signs lost to decoding, then escapes the value, so the
                    // comparison below uses the escaped form; for example, 'ab cd=' becomes
                    // 'ab+cd=' and then 'ab%2Bcd%3D'.
                    hash = hash.Replace(" ", "+");
                    hash = Uri.EscapeDataString(hash);

                    index = queryUrl.IndexOf("?&h=") > 0 ? queryUrl.IndexOf("?&h=") : queryUrl.IndexOf("&h=");

                    // An index of zero or -1 means no signed address precedes the signature, so
                    // the call is refused. Parameters after the signature are not signed, so
                    // they are refused too.
                    if (index <= 0 || queryUrl.IndexOf('&', index + 2) >= 0)
                    {
                        _logger.LogError("OnActionExecuting - Index of Hash on query string is less than zero");
                        isValid = false;
                    }

                }

                // The signed part is everything before the signature marker; it stays empty when
                // no marker was found.
                var urlWithoutHash = index > 0 ? queryUrl.Substring(0, index) : string.Empty;

                if (isValid)
                {
                    // A match from either signer is accepted, and null is passed as the second
                    // argument to both.
                    isValid = (hash == _configServiceUrlSignerUsingHashedPassPhrase.GetHash(urlWithoutHash, null));
                    if (!isValid)
                    {
                        _logger.LogDebug("OnActionExecuting - Hash doesn't match for request: " + queryUrl);
                        _logger.LogDebug("OnActionExecuting - Falling back to validate hash");
                        isValid = (hash == _configServiceUrlSignerUsingPassPhrase.GetHash(urlWithoutHash, null));

                        if (!isValid)
                        {
                            _logger.LogError("OnActionExecuting - Hash doesn't match for request: " + queryUrl);
                        }
                    }
                }


                if (isValid)
                {
                    //Check for Updates.
                    var Method = actionContext.Request.Method.Method;

                    // Only POST and PUT count as updates; other methods skip the primary-server
                    // check.
                    if (Method.ToUpper().Equals("POST") || Method.ToUpper().Equals("PUT"))
                    {
                        //Check for Primary Server
                        if (!Utils.IsPrimaryConfigServer())
                        {
                            _logger.LogError("OnActionExecuting - Update called on a Non Primary Server " + queryUrl);
                            isValid = false;
                        }
                    }
                    //End check for Updates
                }
            }

            if (!isValid)
            {
                _logger.LogError("OnActionExecuting - Request not Authorized");
                // Setting a response here stops the action from running and returns 403 to the
                // caller.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }
    }
}
