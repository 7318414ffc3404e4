using System;

namespace GarlaRo.Common
{
    public class DateTimeUtl
    {
        /// <summary>
        /// Milliseconds since the Unix epoch.
        /// </summary>
        public static long GetCurrentUnixTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
