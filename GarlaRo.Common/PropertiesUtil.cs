using System.Collections.Generic;
using System.IO;

namespace GarlaRo.Common
{
    /// <summary>
    /// Reads and writes plain key=value lines.
    /// </summary>
    public class PropertiesUtil
    {
        public static void SavePropertiesToFile(Dictionary<string, string> properties, string filePath)
        {
            var lines = new List<string>();
            foreach (var item in properties)
            {
                lines.Add(item.Key + "=" + item.Value);
            }
            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Each line is split at its first '=', since values may hold '=' too. Lines without '='
        /// are skipped.
        /// </summary>
        public static Dictionary<string, string> GetPropertiesFromFile(string filePath)
        {
            var properties = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(filePath))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                {
                    properties[line.Substring(0, index).Trim()] = line.Substring(index + 1);
                }
            }
            return properties;
        }
    }
}
