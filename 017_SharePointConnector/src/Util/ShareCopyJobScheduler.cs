/*
 * Queues a copy job to run later under the requesting user's Windows identity, with disposal of
 * the duplicated identity tied to the job's end.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SharePointConnector.Util
{
    internal static class ShareCopyJobScheduler
    {
        internal static void Queue(
            WindowsIdentity requestIdentity,
            Func<CancellationToken, WindowsIdentity, Task> copy,
            Action<Func<CancellationToken, Task>> enqueue)
        {
            // A new WindowsIdentity is built from the request identity's token, so the job holds
            // its own identity instead of the request's. A null authentication type throws before
            // anything is queued.
            var identity = new WindowsIdentity(requestIdentity.Token, requestIdentity.AuthenticationType
                ?? throw new InvalidOperationException("Windows authentication type is unavailable."));

            // The identity is disposed here only when enqueue throws, because in that case the job
            // that would dispose it never runs. The exception is then rethrown.
            try
            {
                enqueue(async cancellationToken =>
                {
                    try
                    {
                        // copy owns the impersonation lifetime; this wrapper owns the WindowsIdentity lifetime.
                        await copy(cancellationToken, identity);
                    }
                    finally
                    {
                        identity.Dispose();
                    }
                });
            }
            catch
            {
                identity.Dispose();
                throw;
            }
        }
    }
}
