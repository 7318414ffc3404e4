/*
 * Runs one archive import against a server from start to finish. A device-flow sign-in stores the
 * OAuth2 token on the shared UserContext. The singleton services then get the same HTTPClient and
 * endpoints under the base URL, which must be set before any of their calls. The program then
 * looks up the user, lists the domains, creates a folder, uploads the zip, registers it as a job
 * entry and starts the job. It polls every two seconds until the job reports completion, then
 * prints the counts and the failed entries. Exit codes are 0 when done, 1 on any exception and 2
 * for wrong arguments.
 */
using System;
using System.IO;
using System.Threading;
using GarlaRo.Auth;
using GarlaRo.Common;
using GarlaRo.Core;
using GarlaRo.Http;

namespace GarlaRo.Example
{
    /// <summary>
    /// Signs in with the device flow, then imports one zip archive of messages into a folder named
    /// after the file. Usage: Example.exe SERVER_BASE_URL ARCHIVE.zip
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe SERVER_BASE_URL ARCHIVE.zip");
                return 2;
            }
            string baseUrl = args[0].TrimEnd('/');
            string archivePath = args[1];
            try
            {
                var httpClient = new HTTPClient();
                var userContext = UserContext.Instance;

                // The first run writes conf/AuthConfig.conf with the data centre's defaults.
                AuthConstants.LoadOAuth2AppInfo("US");
                var flowHandler = new OAuth2FlowHandler(httpClient, AuthConstants.GetOauth2App());
                DeviceToken deviceToken = flowHandler.GetDeviceToken();
                Console.WriteLine("Consent URL: " + flowHandler.GetConsentUrl(deviceToken));
                userContext.OAuth2Token = flowHandler.LoadRefreshTokenFromDevice(deviceToken);

                var messageResource = new MessageResource();
                var service = GarlaRoService.Instance;
                service.HttpClient = httpClient;
                service.GarlaRoEndpoint = baseUrl + "/api/migration";
                service.MessageResource = messageResource;
                var uploadService = ZMUploadService.Instance;
                uploadService.HttpClient = httpClient;
                uploadService.ZmmUploadUrl = baseUrl + "/api/upload";
                uploadService.Origin = baseUrl;
                uploadService.Referer = baseUrl;
                CalendarService.Instance.HttpClient = httpClient;
                CalendarService.Instance.CalendarEndpoint = baseUrl + "/api/calendar";
                CalendarService.Instance.MessageResource = messageResource;
                ContactService.Instance.HttpClient = httpClient;
                ContactService.Instance.ContactEndpoint = baseUrl + "/api/contacts";
                ContactService.Instance.MessageResource = messageResource;

                string zuid = service.GetCurrentUserZuid(userContext);
                Console.WriteLine("Zuid: " + zuid);
                // Filled in through the ref arguments of GetDomainListAndSetIsAdmin.
                int userLimit = 0;
                bool isOrgAdmin = false;
                string[] domains = service.GetDomainListAndSetIsAdmin(userContext, ref userLimit, ref isOrgAdmin);
                Console.WriteLine("Domains: " + string.Join(", ", domains) + "; user limit: " + userLimit + "; org admin: " + isOrgAdmin);

                // The folder is named after the archive without its extension, so "mail.zip"
                // imports into "mail", and no parent folder id is given.
                string folderId = service.CheckAndAddFolder(userContext, zuid, Path.GetFileNameWithoutExtension(archivePath), null);
                string fileKey = uploadService.UploadArchiveFile(userContext, archivePath);
                // Element 0 of the returned array is taken as the job id. The folder id comes back
                // as text and is parsed to long here, so a non-numeric id throws and ends the run
                // with exit code 1.
                string jobId = service.GetJobIdAndImportId(userContext, zuid, null, Path.GetFileName(archivePath), long.Parse(folderId), fileKey)[0];
                service.StartMigration(userContext, zuid, jobId, DateTimeUtl.GetCurrentUnixTimeStamp());
                // There is no timeout: the loop ends only when the service reports completion or
                // throws.
                while (!service.HasMigrationCompleted(userContext, zuid, jobId))
                {
                    Thread.Sleep(2000);
                }
                foreach (var count in service.GetMessageCount(userContext, zuid, jobId))
                {
                    Console.WriteLine("Folder " + count.Key + ": " + count.Value[0] + " messages imported, " + count.Value[1] + " entries failed");
                }
                foreach (var failed in service.GetFailedPSTEntries(userContext, jobId, zuid))
                {
                    Console.WriteLine("Failed: " + failed.Key + " (entry " + failed.Value + ")");
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
