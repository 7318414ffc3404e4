/*
 * Describes a POST body for HTTPClient.SendPostRequest: either a dictionary of form fields or a
 * stream. It also holds a declared type, which GetMimeType turns into the Content-Type header.
 */
using System.Collections.Generic;
using System.IO;

namespace GarlaRo.Http
{
    /// <summary>
    /// A request body: URL-encoded form fields, or a stream sent as it is.
    /// </summary>
    public class HTTPRequestContent
    {
        public enum ContentType
        {
            FORM,
            APPLICATION_X_WWW_FORM_URL_ENCODED,
            FORM_DATA,
            BINARY
        }

        internal Dictionary<string, string> FormParams { get; private set; }

        internal Stream Stream { get; private set; }

        internal ContentType Type { get; private set; }

        /// <summary>
        /// The stream's length in bytes; -1 leaves it to the client.
        /// </summary>
        public long ContentLength { get; set; } = -1;

        public HTTPRequestContent(Dictionary<string, string> formParams)
        {
            this.FormParams = formParams;
            this.Type = ContentType.FORM;
        }

        /// <summary>
        /// The stream is read from its current position and is disposed by SendPostRequest.
        /// </summary>
        public HTTPRequestContent(Stream stream, ContentType contentType)
        {
            this.Stream = stream;
            this.Type = contentType;
        }

        /// <summary>
        /// Changes only the Content-Type header. Whether the fields or the stream are sent still
        /// depends on which constructor was used.
        /// </summary>
        public void SetContentType(ContentType contentType)
        {
            this.Type = contentType;
        }

        internal string GetMimeType()
        {
            // FORM and APPLICATION_X_WWW_FORM_URL_ENCODED both fall to the default and give the
            // URL-encoded type.
            switch (Type)
            {
                case ContentType.FORM_DATA:
                    return "multipart/form-data";
                case ContentType.BINARY:
                    return "application/octet-stream";
                default:
                    return "application/x-www-form-urlencoded";
            }
        }
    }
}
