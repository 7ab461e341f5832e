/*
 * Declares how callers run work under Windows impersonation, synchronously or asynchronously, with
 * or without a result. Every overload after the first also takes a WindowsIdentity, which is
 * optional in the last three.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;


namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    /// <summary>
    /// Provides services for authentication.
    /// </summary>
    public interface IAuthService
    {
        void RunImpersonated(Action action);
        void RunImpersonated(Action action, WindowsIdentity identity);
        T RunImpersonated<T>(Func<T> func, WindowsIdentity identity = null);
        Task RunImpersonatedAsync(Func<Task> func, WindowsIdentity identity = null);
        Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func, WindowsIdentity identity = null);
    }
}
