/*
 * Appends log lines to GarlaRo.log in the application's base directory. Each overload ends in
 * WriteLog(message, level), which puts local time to the millisecond and the level in front of the
 * message and appends one line while holding a shared lock.
 */
using System;
using System.IO;

namespace GarlaRo.Common
{
    /// <summary>
    /// Appends timestamped lines to one log file in the application's base directory.
    /// </summary>
    public class EvdezaMailLogger
    {
        private static readonly string LOG_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarlaRo.log");

        /// <summary>
        /// Held around each append, so threads of this process never interleave their lines.
        /// </summary>
        private static readonly object LOCK = new object();

        public static void WriteLog(string message)
        {
            WriteLog(message, "DEBUG");
        }

        public static void WriteLog(string message, string level)
        {
            lock (LOCK)
            {
                File.AppendAllText(LOG_FILE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Logs "className.methodName text: value1, value2, ...".
        /// </summary>
        public static void WriteLog(string className, string methodName, string text, params string[] values)
        {
            // Goes out at DEBUG. With no values, the line ends in ": ".
            WriteLog(className + "." + methodName + " " + text + ": " + string.Join(", ", values));
        }

        public static void WriteException(Exception e)
        {
            WriteLog(e.ToString(), "ERROR");
        }
    }
}
