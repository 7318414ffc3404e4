// STAND-IN: this is not the Evdeza accounts server nor the GarlaRo migration server, which can't
// be had here. It plays both on 127.0.0.1 so that the library can be run: its state lives in
// memory, every device code that it issued is granted with no consent step, and an archive import
// counts the files of an uploaded zip as messages. Its settings come from standin.conf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using GarlaRo.Common;

namespace GarlaRo.StandIn
{
    public partial class StandInServer
    {
        private static readonly JavaScriptSerializer JSON = new JavaScriptSerializer();

        private readonly Dictionary<string, string> conf;

        /// <summary>
        /// The org's users, email to zuid.
        /// </summary>
        private readonly Dictionary<string, long> users = new Dictionary<string, long>();

        private readonly HashSet<string> deviceCodes = new HashSet<string>();

        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        private readonly HashSet<string> accessTokens = new HashSet<string>();

        private long nextId = 50000;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            var server = new StandInServer(PropertiesUtil.GetPropertiesFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin.conf")));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Stand-in server listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                server.Handle(listener.GetContext());
            }
        }

        public StandInServer(Dictionary<string, string> conf)
        {
            this.conf = conf;
            foreach (string user in conf["users"].Split(','))
            {
                string[] emailAndZuid = user.Split('|');
                users[emailAndZuid[0].Trim()] = long.Parse(emailAndZuid[1]);
            }
        }

        /// <summary>
        /// Form fields come from the query and, for a URL-encoded body, from the body.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var bodyStream = new MemoryStream();
            request.InputStream.CopyTo(bodyStream);
            byte[] body = bodyStream.ToArray();
            var fields = HttpUtility.ParseQueryString(request.Url.Query);
            if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                foreach (string key in form)
                {
                    fields[key] = form[key];
                }
            }

            int status = 200;
            string answer;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/oauth/"))
                {
                    answer = Accounts(path, fields);
                }
                else if (!accessTokens.Contains((request.Headers["Authorization"] ?? "").Replace("Evdeza-oauthtoken ", "")))
                {
                    status = 401;
                    answer = "Unauthorized";
                }
                else
                {
                    answer = Migration(path, fields, body, request.ContentType);
                }
                if (answer == null)
                {
                    status = 404;
                    answer = "Not found";
                }
            }
            catch (Exception e)
            {
                status = 400;
                answer = e.Message;
            }
            Console.WriteLine(request.HttpMethod + " " + path + " " + fields["mode"] + " -> " + status);

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Accounts(string path, NameValueCollection fields)
        {
            switch (path)
            {
                case "/oauth/v3/device/code":
                    if (fields["client_id"] != conf["client_id"])
                    {
                        return JSON.Serialize(new { error = "invalid_client" });
                    }
                    string deviceCode = NewKey();
                    deviceCodes.Add(deviceCode);
                    return JSON.Serialize(new { user_code = NewKey().Substring(0, 8).ToUpper(), device_code = deviceCode });
                case "/oauth/v3/device/token":
                    if (!deviceCodes.Contains(fields["code"] ?? "") || fields["client_id"] != conf["client_id"] || fields["client_secret"] != conf["client_secret"])
                    {
                        return JSON.Serialize(new { error = "invalid_code" });
                    }
                    string refreshToken = NewKey();
                    refreshTokens.Add(refreshToken);
                    return JSON.Serialize(new { access_token = NewAccessToken(), refresh_token = refreshToken });
                case "/oauth/v2/token":
                    if (fields["grant_type"] != "refresh_token" || !refreshTokens.Contains(fields["refresh_token"] ?? ""))
                    {
                        return JSON.Serialize(new { error = "invalid_code" });
                    }
                    return JSON.Serialize(new { access_token = NewAccessToken() });
                case "/oauth/v3/device/setCode":
                    return "Stand-in accounts server: the device sign-in is granted; no consent step is needed.";
                default:
                    return null;
            }
        }

        private string NewAccessToken()
        {
            string accessToken = NewKey();
            accessTokens.Add(accessToken);
            return accessToken;
        }

        private static string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        private long NextId()
        {
            return nextId++;
        }
    }
}
