using System;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    /// <summary>
    /// Runs work as a Windows identity: the one passed in, or else the current request user's.
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
        private readonly ILogger<AuthService> _logger = new Libraries.Logging.SzcLogger<AuthService>();

        public void RunImpersonated(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            RunImpersonatedInternal(action);
        }

        public void RunImpersonated(Action action, WindowsIdentity identity)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            RunImpersonatedInternal(action, identity);
        }

        /// <summary>
        /// The delegate's result is captured in a local because the impersonation helper takes only
        /// an Action.
        /// </summary>
        public T RunImpersonated<T>(Func<T> func, WindowsIdentity identity = null)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));

            var result = default(T);

            RunImpersonatedInternal(() =>
            {
                result = func();
            }, identity);

            return result;
        }

        /// <summary>
        /// The Func&lt;Task&gt; is run through WindowsIdentity.RunImpersonatedAsync with the token in
        /// effect, so the whole task, including the parts after each await, runs impersonated.
        /// .NET Framework lacks that method; there the impersonation flows with the execution context.
        /// </summary>
        public Task RunImpersonatedAsync(Func<Task> func, WindowsIdentity identity = null)
        {
#if NETFRAMEWORK
            return RunImpersonated(func, identity);
#else
            return RunImpersonated(() =>
            {
                using (var current = WindowsIdentity.GetCurrent())
                {
                    return WindowsIdentity.RunImpersonatedAsync(current.AccessToken, func);
                }
            }, identity);
#endif
        }

        public Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func, WindowsIdentity identity = null)
        {
#if NETFRAMEWORK
            return RunImpersonated(func, identity);
#else
            return RunImpersonated(() =>
            {
                using (var current = WindowsIdentity.GetCurrent())
                {
                    return WindowsIdentity.RunImpersonatedAsync(current.AccessToken, func);
                }
            }, identity);
#endif
        }

        private WindowsIdentity GetUserIdentity()
        {
            return _httpContext.User.Identity as WindowsIdentity;
        }

        private void LogBefore()
        {
            var windowsIdentity = WindowsIdentity.GetCurrent();
            _logger.LogDebug("Identity before impersonation: " + windowsIdentity.Name);
        }

        private void LogAfter()
        {
            var windowsIdentity = WindowsIdentity.GetCurrent();
            _logger.LogDebug("Identity after unimpersonation: " + windowsIdentity.Name);
        }

        private void RunImpersonatedInternal(Action action, WindowsIdentity identity = null)
        {
            LogBefore();

            // An explicitly passed identity wins over the request user; a user that isn't a
            // WindowsIdentity counts as null.
            var identityToUse = identity ?? GetUserIdentity();

            // A missing or unauthenticated identity is not an error: the action still runs, but
            // under the process identity.
            if (identityToUse == null)
            {
                _logger.LogWarning("No WindowsIdentity available for impersonation, executing without impersonation");
                action();
                return;
            }

            if (!identityToUse.IsAuthenticated)
            {
                _logger.LogWarning("WindowsIdentity is not authenticated, executing without impersonation");
                action();
                return;
            }

            // Only a bad token throws, and in that case the action is never run.
            if (identityToUse.AccessToken == null || identityToUse.AccessToken.IsClosed || identityToUse.AccessToken.IsInvalid)
            {
                _logger.LogError("AccessToken is null, closed, or invalid - cannot impersonate");
                throw new InvalidOperationException("Cannot impersonate with invalid access token");
            }

            WindowsIdentity.RunImpersonated(identityToUse.AccessToken, action);

            // LogAfter is skipped when the action throws, and also on both early-return paths.
            LogAfter();
        }
    }
}
