using System;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using SharePointConnector.Util;

namespace SharePointConnector
{
    /// <summary>
    /// Authorized for Threaded Upload. Allows User to upload files in multi-threaded scenario.
    /// </summary>
    public sealed class ThreadedUploadAuthorizeAttribute : CustomAuthorize
    {
        /// <summary>
        /// An object key cannot collide with string keys in HttpContext.Items. Actions read the
        /// grant through it.
        /// </summary>
        internal static readonly object GrantKey = new object();

        private readonly bool _finish;

        /// <summary>
        /// Signed Upload Authorize Attribute
        /// </summary>
        /// <param name="finish">
        /// A value indicating whether this attribute should authorize finish upload requests
        /// rather than chunk upload requests.
        /// </param>
        public ThreadedUploadAuthorizeAttribute(bool finish = false)
        {
            this._finish = finish;
        }

        /// <summary>
        /// Authorize Normal and Signed User
        /// </summary>
        /// <param name="actionContext">Http Action Context</param>
        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            //Check if the current request is valid or not.
            //If the request has token parameter, it will be validated against proper grant
            if(!(ThreadedUploadGrant.HasToken(actionContext.Request.RequestUri)))
            {
                // Without a token, the request gets the normal Windows-identity and feature-switch
                // checks.
                base.OnAuthorization(actionContext);
                return;
            }
            // With a token, the base check is skipped completely, and AuthorizeSignedUpload alone
            // decides.
            var spEnabled = MeldaRix.Libraries.StorageCenter.OnPremise.IsSPEnabled(MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.ConfigServerType.ConnectorConfigServer);
            AuthorizeSignedUpload(actionContext, spEnabled);            
        }

        /// <summary>
        /// Authorize Normal and Signed sessions
        /// </summary>
        /// <param name="actionContext"></param>
        /// <param name="sharePointEnabled"></param>
        internal void AuthorizeSignedUpload(System.Web.Http.Controllers.HttpActionContext actionContext, bool sharePointEnabled)
        {
            var context = HttpContext.Current;
            var windowsIdentity = context.User?.Identity as WindowsIdentity;
            var authIdValue = context.Request.Cookies["SPConnector_AuthId"]?.Value;
            ThreadedUploadGrant grant;
            // The finish flag tells the grant check whether this is a chunk request or a finish
            // request.
            if (!ThreadedUploadGrant.TryAuthorize(actionContext.Request.RequestUri, this._finish, windowsIdentity, authIdValue, out grant))
            {
                throw new ODataException(HttpStatusCode.Unauthorized, "Invalid threaded upload authorization.");
            }

            var isSignedIn = ThreadedUploadGrant.IsAuthenticated(windowsIdentity);
            // When there is no authenticated Windows identity, the session cached under the
            // auth-id cookie must belong to the grant's owner.
            if(!(isSignedIn) && ((context.Cache[authIdValue] as SessionCookieAttribute)?.OwnerSid != grant.OwnerSid))
            {
                throw new ODataException(HttpStatusCode.Unauthorized, "Invalid threaded upload authorization.");
            }         

            // Checked last, so a bad token gets 401 before the disabled switch gives 403.
            if (!sharePointEnabled)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            context.Items[GrantKey] = grant;
        }
    }
}
