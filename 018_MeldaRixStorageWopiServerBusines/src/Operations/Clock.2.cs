/*
 * Supplies the current time behind IClock so callers can be given another implementation; the
 * default returns local DateTime.Now, not UTC.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    using System;

    public interface IClock
    {
        DateTime GetCurrentTime();
    }

    public class Clock : IClock
    {
        public DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }
    }
}
