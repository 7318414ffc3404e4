using System;

namespace GarlaRo.Common
{
    public class GarlaRoException : Exception
    {
        public enum ErrorCode
        {
            MIGRATION_PST_UPLOAD_FAILED
        }

        /// <summary>
        /// Keeps the cause as the inner exception and shows its message.
        /// </summary>
        public GarlaRoException(Exception e) : base(e.Message, e)
        {
        }

        public GarlaRoException(string message) : base(message)
        {
        }

        /// <summary>
        /// The message is the error code's name.
        /// </summary>
        public GarlaRoException(ErrorCode errorCode) : base(errorCode.ToString())
        {
        }
    }
}
