// Plain stand-in for IIS's Basic authentication (the host's sign-in) of the Documentum connector site under Mono:
// a request carrying Basic credentials runs as that user, and a 401 answer carries the Basic challenge. The password
// is not checked here (IIS checks it against Windows accounts); the Documentum repository checks both next, since the
// site passes the same credentials on to it.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace DocumentumHostAuthentication
{
    public class BasicAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                if (context.Response.StatusCode == 401)
                {
                    context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"Documentum connector\"");
                }
            };
        }

        private static void Authenticate(HttpContext context)
        {
            string header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return;
            }
            int colon = pair.IndexOf(':');
            if (colon > 0)
            {
                context.User = new GenericPrincipal(new GenericIdentity(pair.Substring(0, colon), "Basic"), new string[0]);
            }
        }

        public void Dispose()
        {
        }
    }
}
