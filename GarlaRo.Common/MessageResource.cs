using System.Collections.Generic;
using System.IO;

namespace GarlaRo.Common
{
    /// <summary>
    /// The user-facing texts, read from a key=value messages file. Without the file every message
    /// is its default text.
    /// </summary>
    public class MessageResource
    {
        private readonly Dictionary<string, string> messages = new Dictionary<string, string>();

        public MessageResource(string messagesFile = null)
        {
            if (messagesFile != null && File.Exists(messagesFile))
            {
                messages = PropertiesUtil.GetPropertiesFromFile(messagesFile);
            }
        }

        public string GetMessage(string key, string defaultText)
        {
            string message;
            return messages.TryGetValue(key, out message) ? message : defaultText;
        }
    }
}
