using System;
using System.IO;

namespace GarlaRo.Common
{
    public class SystemUtil
    {
        /// <summary>
        /// The settings folder, "conf" under the application's base directory.
        /// </summary>
        public static string GetConfDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf");
        }
    }
}
