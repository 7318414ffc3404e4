/*
 * Sends POST requests through HttpWebRequest. SendPostRequest builds the request with
 * GetWebRequest and adds the non-null headers. It then writes the body, either form fields
 * URL-encoded by GetParamsAsString or the content's stream, and reads the whole reply as text. The
 * content stream is disposed once it is sent, so an HTTPRequestContent with a stream can be sent
 * only once. Error statuses carried by a WebException come back as ordinary responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace GarlaRo.Http
{
    public class HTTPClient
    {
        public HttpWebRequest GetWebRequest(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            return request;
        }

        /// <summary>
        /// URL-encoded "k=v&amp;k2=v2".
        /// </summary>
        public string GetParamsAsString(Dictionary<string, string> parameters)
        {
            // Null values become empty, but keys must not be null, since Uri.EscapeDataString
            // throws on null. Example: {a: "x y", b: null} gives "a=x%20y&b=".
            return string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }

        /// <summary>
        /// Headers whose value is null are left out. An error status such as 401 comes back as a
        /// response with that status, not as an exception.
        /// </summary>
        public HTTPResponseContent SendPostRequest(string url, Dictionary<string, string> headers, HTTPRequestContent content)
        {
            HttpWebRequest request = GetWebRequest(url, "POST");
            if (headers != null)
            {
                foreach (var header in headers.Where(h => h.Value != null))
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            request.ContentType = content.GetMimeType();
            if (content.FormParams != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(GetParamsAsString(content.FormParams));
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }
            else
            {
                if (content.ContentLength >= 0)
                {
                    request.ContentLength = content.ContentLength;
                }
                // Disposes the caller's stream after sending, even if the copy throws.
                using (content.Stream)
                using (Stream requestStream = request.GetRequestStream())
                {
                    content.Stream.CopyTo(requestStream);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new HTTPResponseContent(response.StatusCode, reader.ReadToEnd());
            }
        }
    }
}
