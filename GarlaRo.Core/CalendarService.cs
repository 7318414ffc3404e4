/*
 * Uploads a local ICS file to a calendar endpoint as a form-data POST and checks the reply text
 * for success. The single shared instance must have HttpClient and CalendarEndpoint set before
 * UploadICS is called, because the method reads them directly. UploadICS builds query parameters
 * from the file name and user id, takes the authorization header from AuthHeaderUtil, and posts
 * the file stream. Any failure other than GarlaRoException is logged and wrapped in one, and entry
 * and exit are logged around the whole call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using GarlaRo.Common;
using GarlaRo.Http;

namespace GarlaRo.Core
{
    public class CalendarService
    {
        private static readonly string CLASSNAME = typeof(CalendarService).Name;
        /// <summary>
        /// Created once when the type loads; the private constructor keeps every caller on this
        /// instance, so its settable properties are shared by all users of it.
        /// </summary>
        private static readonly CalendarService INSTANCE = new CalendarService();

        public HTTPClient HttpClient { get; set; }
        public string CalendarEndpoint { get; set; }
        public MessageResource MessageResource { get; set; }

        private CalendarService()
        {
        }

        public static CalendarService Instance
        {
            get { return INSTANCE; }
        }

        /// <summary>
        /// This method is used to migrate calendar.
        /// </summary>
        /// <param name="userContext">AuthToken</param>
        /// <param name="zuid">User Id</param>
        /// <param name="icsFile">ICS File</param>
        public string UploadICS(UserContext userContext, string zuid, string icsFile)
        {
            string methodName = "UploadICS";
            EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, icsFile);
            // Null when the user context holds neither token; that null is still placed in the
            // header map below.
            string accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
            string url = this.CalendarEndpoint;
            string returnResponse = null;
            try
            {
                // Only the part after the last backslash is sent as filename: for C:\data\cal.ics
                // LastIndexOf gives 7, so the value is cal.ics; with no backslash the index is -1
                // and the whole string is kept.
                Dictionary<string, string> qsParams = new Dictionary<string, string>()
                {
                    { "mode", "new" },
                    { "filename", icsFile.Substring(icsFile.LastIndexOf('\\') + 1) }
                };
                // A non-numeric zuid makes long.Parse throw, which surfaces as GarlaRoException.
                // Zero or negative ids are left out of the query.
                if (zuid != null && long.Parse(zuid) > 0)
                {
                    qsParams["zuid"] = zuid;
                }
                string paramsStr = HttpClient.GetParamsAsString(qsParams);
                HTTPRequestContent httpRequestContent = new HTTPRequestContent(File.OpenRead(icsFile), HTTPRequestContent.ContentType.FORM_DATA);
                // Declares the body size from the length of the file on disk.
                httpRequestContent.ContentLength = new FileInfo(icsFile).Length;
                var httpHeadersMap = new Dictionary<string, string>()
                {
                    { "Authorization", accessToken }
                };
                url = url + "?" + paramsStr;
                HTTPResponseContent responseContent = HttpClient.SendPostRequest(url, httpHeadersMap, httpRequestContent);
                // Any status other than 200 skips the checks below, so the method returns null
                // instead of throwing.
                if (responseContent.GetStatus() == HttpStatusCode.OK)
                {
                    returnResponse = responseContent.GetResponseAsString();
                    // Line breaks are stripped, first the platform newline and then any lone
                    // carriage return, so the returned text is a single line.
                    returnResponse = returnResponse.Replace(Environment.NewLine, "");
                    returnResponse = returnResponse.Replace("\r", "");
                    // The success test is case-insensitive; a 200 reply without that word becomes
                    // a GarlaRoException through the general catch below.
                    if (returnResponse != null && !returnResponse.ToLower().Contains("success"))
                    {
                        throw new Exception("Error in uploading calendar");
                    }
                }
            }
            catch (GarlaRoException e)
            {
                // Errors that are already GarlaRoException pass through so they are not wrapped a
                // second time.
                throw e;
            }
            catch (Exception e)
            {
                EvdezaMailLogger.WriteException(e);
                throw new GarlaRoException(e);
            }
            finally
            {
                // Runs on success and on failure, so every logged Enter has a matching Exit.
                EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, icsFile);
            }
            return returnResponse;
        }

        private static void TryAndLogResponse(HTTPResponseContent responseContent)
        {
            try
            {
                EvdezaMailLogger.WriteLog(responseContent.GetStatus().ToString() + ":" + responseContent.GetResponseAsString());
            }
            catch (Exception e)
            {
                EvdezaMailLogger.WriteException(e);
            }
        }
    }
}
