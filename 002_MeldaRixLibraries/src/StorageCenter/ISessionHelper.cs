#if NETFRAMEWORK
using System.Web.SessionState;

namespace MeldaRix.Libraries.StorageCenter
{
    public interface ISessionHelper
    {
        bool IsSessionAuthenticated(HttpSessionState session);
    }
}
#endif
