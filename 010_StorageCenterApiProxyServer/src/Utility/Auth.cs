/*
 * Impersonates the Windows user of the current HTTP request for as long as an instance holds the
 * context, and reverts on UnImpersonate or Dispose. CurrentUsername uses a short-lived instance to
 * read the effective Windows account name.
 */
using System;
using System.Security.Principal;
using System.Web;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    public class Auth : IDisposable
    {
        private WindowsImpersonationContext _context;

        public void Impersonate()
        {
            // Anything other than an authenticated Windows identity leaves _context null, so the
            // thread keeps its existing identity and CurrentUsername reports that account instead.
            if (HttpContext.Current.User.Identity is WindowsIdentity identity && identity.IsAuthenticated)
            {
                _context = identity.Impersonate();
            }
        }

        public void UnImpersonate()
        {
            if (_context != null)
            {
                _context.Undo();
                _context.Dispose();
                // Clearing the field makes a second UnImpersonate or a later Dispose do nothing.
                _context = null;
            }
        }

        public static string CurrentUsername
        {
            get
            {
                string rVal;
                using (var auth = new Auth())
                {
                    auth.Impersonate();
                    var currentIdentity = WindowsIdentity.GetCurrent();
                    rVal = currentIdentity != null ? currentIdentity.Name : string.Empty;
                }
                return rVal;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_context != null)
                {
                    _context.Undo();
                    _context.Dispose();
                    _context = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
