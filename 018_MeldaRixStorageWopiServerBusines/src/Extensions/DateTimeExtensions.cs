/*
 * Converts a DateTime to whole seconds since the Unix epoch, and returns 0 for any earlier moment
 * instead of a negative count.
 */
using System;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions
{
    public static class DateTimeExtensions
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTime(this DateTime dateTime)
        {
            // ToUniversalTime treats Local and Unspecified kinds as local time and shifts them, so
            // the comparison and subtraction happen in UTC.
            var writebackTime = dateTime.ToUniversalTime();
            if (writebackTime < UnixEpoch)
            {
                return 0;
            }
            // The cast drops fractional seconds: 90.7 seconds past the epoch gives 90.
            return (long)writebackTime.Subtract(UnixEpoch).TotalSeconds;
        }
    }
}
