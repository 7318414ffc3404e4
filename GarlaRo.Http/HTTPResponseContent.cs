/*
 * Holds the status code and whole body text of one HTTP reply. The internal constructor keeps
 * creation within the assembly, as HTTPClient does.
 */
using System.Net;

namespace GarlaRo.Http
{
    public class HTTPResponseContent
    {
        private readonly HttpStatusCode status;

        private readonly string body;

        internal HTTPResponseContent(HttpStatusCode status, string body)
        {
            this.status = status;
            this.body = body;
        }

        public HttpStatusCode GetStatus()
        {
            return status;
        }

        public string GetResponseAsString()
        {
            return body;
        }
    }
}
