/*
 * Performs the send step of an API request. If there is a body, _encryptionVisitor runs over it
 * before it is written as JSON. The whole reply is then read: a status outside 200-299 raises
 * ODataException, and a success is deserialized as T and walked by _decryptionVisitor. Response
 * stays on the instance after the call.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MeldaRix.Api.Models;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    public partial class SfApiRequest<T> where T : ODataObject
    {
        /// <summary>
        /// Sends the request (see CreateRequest) with Body, its names encrypted, and returns the answer as T with its
        /// names decrypted. An answer other than 2xx becomes an ODataException with the cloud's status.
        /// </summary>
        public async Task<T> SendAsync()
        {
            var request = CreateRequest();

            if (Body != null)
            {
                // The visitor runs on Body itself before serialization, so the visited object is
                // what gets written.
                Body.Accept(_encryptionVisitor, "/ODataObject");
                request.ContentType = "application/json";
                using (var stream = await request.GetRequestStreamAsync())
                {
                    await _formatter.WriteToStreamAsync(Body.GetType(), Body, stream, null, null);
                }
            }
            else if (_httpMethod.Method != "GET")
            {
                // A bodiless request other than GET sends an explicit Content-Length of 0.
                request.ContentLength = 0;
            }

            try
            {
                Response = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // An error status arrives as a WebException; its response is kept so that the
                // status check below reports it, and a failure without a response propagates.
                Response = (HttpWebResponse)ex.Response;
            }

            string text;
            using (var reader = new StreamReader(Response.GetResponseStream()))
            {
                text = await reader.ReadToEndAsync();
            }

            // For example, a 404 with body text becomes ODataException(NotFound, text).
            if ((int)Response.StatusCode < 200 || (int)Response.StatusCode >= 300)
            {
                throw new ODataException(Response.StatusCode, text);
            }

            var serializer = new JsonSerializer();
            serializer.Converters.Add(new ODataConverter());
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                var result = serializer.Deserialize<T>(reader);
                // A JSON null reply deserializes to null, skips the visitor and is returned as
                // null.
                result?.Accept(_decryptionVisitor, "/ODataObject");
                return result;
            }
        }
    }
}
