using System;

namespace JALMELIO.Extension
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Useful for scrubbing the ms off when sent to the server.
        /// </summary>
        public static DateTime TrimMilliseconds(this DateTime dt)
        {
            // Keeps Kind and drops every sub-second tick, not only whole milliseconds.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0, dt.Kind);
        }
    }
}
