/*
 * Extension that converts a DateTime to whole seconds since 1970-01-01 UTC, clamped at zero for
 * earlier times.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions
{
    using System;

    public static class DateTimeExtensions
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Convert input dateTime to Unix time representation
        /// </summary>
        /// <param name="dateTime">input dateTime</param>
        /// <returns>unix time</returns>
        public static long ToUnixTime(this DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified kind as local, so pass UTC values to avoid an
            // offset shift.
            var universalTime = dateTime.ToUniversalTime();
            if (universalTime < DateTimeExtensions.UnixEpoch)
            {
                return 0;
            }

            // The cast truncates the fraction, so 00:01:30.9 UTC on 1 Jan 1970 gives 90.
            return (long)universalTime.Subtract(DateTimeExtensions.UnixEpoch).TotalSeconds;
        }
    }
}
