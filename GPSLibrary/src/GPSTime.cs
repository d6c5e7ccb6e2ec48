/*
 * Converts a DateTime to whole seconds since midnight 1970-01-01, rounding to the nearest second;
 * the time's Kind is not considered.
 */
using System;

namespace GPSLibrary
{
    internal class GPSTime
    {
        private static DateTime objEpoch = new DateTime(1970, 1, 1,0,0,0);

        public static long GetUnixTime(DateTime objTime)
        {
            return (long)Math.Round((objTime - objEpoch).TotalSeconds);
        }

        public static DateTime Epoch { get { return objEpoch; } }

    }
}
