/*
 * Uploads an archive file as a single multipart/form-data part over a raw HttpWebRequest and
 * returns the fileKey that the server reports. UploadArchiveFile passes the configured upload URL
 * and the OAuth2 access token to UploadFileAsPart, then reads the first element of the JSON array
 * reply. UploadFileAsPart writes the multipart body by hand and retries, after a pause, only when
 * the exact WebException type is thrown. HttpClient, ZmmUploadUrl, Origin and Referer on the
 * shared instance must be set before use.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using GarlaRo.Common;
using GarlaRo.Http;
using Newtonsoft.Json.Linq;

namespace GarlaRo.Core
{
    public class ZMUploadService
    {
        private static readonly string CLASSNAME = typeof(ZMUploadService).Name;
        private static readonly ZMUploadService INSTANCE = new ZMUploadService();

        public HTTPClient HttpClient { get; set; }
        public string ZmmUploadUrl { get; set; }
        public string Origin { get; set; }
        public string Referer { get; set; }

        public static ZMUploadService Instance
        {
            get { return INSTANCE; }
        }

        /// <summary>
        /// This is method is used to upload messages
        /// </summary>
        public string UploadArchiveFile(UserContext userContext, string filePath)
        {
            string url = ZmmUploadUrl;
            // Requires userContext.OAuth2Token to be set; the plain auth token is not used on this
            // path.
            string response = UploadFileAsPart(url, filePath, "attach", "application/octet-stream", userContext.OAuth2Token.GetAccessToken());
            if (!string.IsNullOrEmpty(response))
            {
                // The reply is expected to be a JSON array whose first object carries fileKey, so
                // [{"fileKey":"k1"}] gives k1; an object without that key yields null.
                return (string)((JObject)JArray.Parse(response)[0]).GetValue("fileKey");
            }
            return null;
        }

        private string UploadFileAsPart(string url, string file, string paramName, string contentType, String accessToken)
        {
            // The boundary is built once from the current tick count in hex and reused on every
            // attempt; it must match the one written into the body.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            int retryCount = 0;
            // retryCount is incremented by the test, so attempts run with it at 1, 2 and 3; a
            // WebException retries only while it is below 3, so the third failure is rethrown,
            // giving at most three attempts.
            while (retryCount++ < 4)
            {
                HttpWebRequest httpWebRequest = HttpClient.GetWebRequest(url, "POST");
                httpWebRequest.Referer = Referer;
                httpWebRequest.Headers.Add("Origin", Origin);
                httpWebRequest.Headers.Add("Authorization", "Evdeza-oauthtoken " + accessToken);
                httpWebRequest.Headers.Add("x-filename", "file.zip");

                httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                httpWebRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // Obtained outside the try, so a failure while opening the stream propagates
                // without abort or retry.
                Stream stream = httpWebRequest.GetRequestStream();
                try
                {
                    // Part header: a leading line break, the boundary line, Content-Disposition
                    // with the field name and bare file name, Content-Type, then a blank line
                    // before the file bytes.
                    string header = string.Format(Environment.NewLine + "--" + boundary + Environment.NewLine + "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"" + Environment.NewLine + "Content-Type: {2}" + Environment.NewLine + Environment.NewLine, paramName, Path.GetFileName(file), contentType);
                    byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                    stream.Write(headerbytes, 0, headerbytes.Length);
                    using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        var buffer = new byte[4096];
                        var bytesRead = 0;
                        // Copies the file in 4096-byte chunks, so it is never held in memory
                        // whole.
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            stream.Write(buffer, 0, bytesRead);
                        }
                    }
                    // The closing boundary carries two trailing dashes, marking the last part.
                    byte[] boundarybytesEnd = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--" + Environment.NewLine);
                    stream.Write(boundarybytesEnd, 0, boundarybytesEnd.Length);
                }
                catch
                {
                    // A failed write aborts the request, which releases its stream and connection.
                    httpWebRequest.Abort();
                    throw;
                }
                // The body has to be closed before GetResponse sends it and waits for the reply.
                stream.Close();
                WebResponse wresp = null;
                try
                {
                    wresp = httpWebRequest.GetResponse();
                    using (var reader = new StreamReader(wresp.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    if (wresp != null)
                    {
                        wresp.Close();
                        wresp = null;
                    }

                    // The type is compared exactly, so subclasses of WebException and all other
                    // errors are rethrown at once.
                    if (ex.GetType() == typeof(WebException))
                    {
                        EvdezaMailLogger.WriteException(ex);
                        if (retryCount < 3)
                        {
                            // Waits ten seconds; the next attempt builds a new request and writes
                            // the whole body again.
                            Thread.Sleep(10000);
                            continue;
                        }
                    }

                    throw ex;
                }
                finally
                {
                    httpWebRequest = null;
                }
            }
            return null;
        }
    }
}
