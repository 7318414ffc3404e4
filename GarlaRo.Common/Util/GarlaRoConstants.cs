/*
 * Holds a shared constant: the text of the INFO log level.
 */
namespace GarlaRo.Common.Util
{
    public class GarlaRoConstants
    {
        public const string LEVEL_INFO = "INFO";
    }
}
