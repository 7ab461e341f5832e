/*
 * Takes a JSON list of encrypted token strings from the POST body and runs each one through
 * ProxyServiceHelpers.EncryptAES with the on-premise metadata key on parallel threads. It answers
 * 200 with a map from each distinct input token to its result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;

namespace StorageCenter.Api.Proxy.Server.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie]
    public class EncryptionController : ApiController
    {

        [HttpPost]
        public async Task<HttpResponseMessage> DecryptAsync()
        {
            var decryptionKey = OnPremise.GetMetaEncryptionKey();
            // A missing key fails the call with a 500 before the body is read.
            if (string.IsNullOrEmpty(decryptionKey))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Missing metadata decryption key.");
            }

            var encryptedTokens = await Request.Content.ReadAsAsync<List<String>>();
            var decryptedTokens = new ConcurrentDictionary<String, String>();

            Parallel.ForEach(encryptedTokens, encryptedToken =>
            {
                // Tokens that repeat in the list share one entry because the map is keyed by the
                // encrypted text, so for [a, a, b] the response has two keys.
                if (!decryptedTokens.ContainsKey(encryptedToken))
                {
                    var decryptedValue = ProxyServiceHelpers.EncryptAES(encryptedToken, decryptionKey, false);
                    decryptedTokens.TryAdd(encryptedToken, !String.IsNullOrEmpty(decryptedValue) ? decryptedValue : "null"); //Save a "null" decrypted value instead of trying to decrypt a value that has previously failed.
                }
            });

            return Request.CreateResponse(HttpStatusCode.OK, decryptedTokens);
        }
    }
}
