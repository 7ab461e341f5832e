using System.Security.Principal;
using System.Threading;

namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    /// <summary>
    /// A threaded upload's grant: the Windows identity that started the upload, carried to the
    /// chunk and finish requests. Current is the grant of the upload work running on this flow.
    /// </summary>
    public sealed partial class ThreadedUploadGrant
    {
        private static readonly AsyncLocal<ThreadedUploadGrant> current = new AsyncLocal<ThreadedUploadGrant>();

        public static ThreadedUploadGrant Current => current.Value;

        public WindowsIdentity Identity { get; private set; }
    }
}
