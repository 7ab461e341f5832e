using System;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Abstraction over the current time. Clock supplies the real time through DateTime.Now.
    /// </summary>
    public interface IClock
    {
        /// <summary>
        /// Gives back the current time
        /// </summary>
        /// <returns></returns>
        DateTime GetCurrentTime();

    }
}
