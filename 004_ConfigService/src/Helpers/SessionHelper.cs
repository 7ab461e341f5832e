/*
 * Reports whether an ASP.NET session is marked as authenticated by reading its "Authenticated"
 * entry, answering false when the entry is missing or reading it fails.
 */
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Web;
using System.Web.SessionState;

namespace ConfigService.Helpers
{
    public class SessionHelper : ISessionHelper
    {
        public bool IsSessionAuthenticated(HttpSessionState session)
        {
            bool isAuth = false;
            try
            {
                // A missing entry casts to null and becomes false, while a non-bool value or a
                // null session throws, is logged below, and leaves false.
                isAuth = (bool?)session["Authenticated"] ?? false;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Errors, LogMessageType.General, string.Format("SessionHelper::IsSessionAuthenticated - Exception: {0}", ex));
            }

            return isAuth;
        }
    }
}
