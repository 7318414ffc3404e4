/*
 * Provides a local HTTP server and a base class that every server-backed test derives from.
 * FakeServer listens on a free loopback port. A background thread records each request, with its
 * path, query, headers, body and any urlencoded form, and answers from a queue the test fills.
 * ServerTest creates one server per test and points the shared service singletons at it. It also
 * resets the shared UserContext to a fresh OAuth token, and then offers helpers to queue answers,
 * read form fields and write temp files. Because these singletons are shared, tests must run one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using GarlaRo.Auth;
using GarlaRo.Common;
using GarlaRo.Core;
using GarlaRo.Http;
using Xunit;

// The services, UserContext and AuthConstants are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaRo.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that gives the answers a test queues, in order (the last one
    /// repeats), and records every request.
    /// </summary>
    public class FakeServer : IDisposable
    {
        /// <summary>
        /// A snapshot of one received request. Form is empty unless the body was form-urlencoded.
        /// </summary>
        public class Request
        {
            public string Path;
            public NameValueCollection Query;
            public NameValueCollection Form;
            public NameValueCollection Headers;
            public string Body;
        }

        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Pairs of HTTP status and body, given out in order.
        /// </summary>
        private readonly Queue<Tuple<int, string>> answers = new Queue<Tuple<int, string>>();

        /// <summary>
        /// Filled by the serving thread. Tests read it only after their call has returned and the
        /// response has been received.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();

        public readonly string Url;

        public FakeServer()
        {
            // Binding to port 0 lets the OS choose a free port. The port is read and the probe is
            // released, so HttpListener can take the same port as its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Request Last
        {
            // The most recently recorded request. There must be at least one.
            get { return Requests[Requests.Count - 1]; }
        }

        /// <summary>
        /// Returns the server so that calls can be chained.
        /// </summary>
        public FakeServer Answer(int status, string body)
        {
            answers.Enqueue(Tuple.Create(status, body));
            return this;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives. When Dispose closes the listener, this
                    // throws and the loop ends.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                // Only form-urlencoded bodies are parsed into Form. Upload bodies stay in Body
                // alone, so Form lookups on them return null.
                bool isForm = (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded");
                Requests.Add(new Request { Path = request.Url.AbsolutePath, Query = request.QueryString, Headers = request.Headers, Form = HttpUtility.ParseQueryString(isForm ? body : ""), Body = body });
                // An answer is dequeued only while more than one is queued. The last answer
                // therefore stays and repeats, and at least one must be queued before the first
                // request.
                var answer = answers.Count > 1 ? answers.Dequeue() : answers.Peek();
                byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Points the shared services at a new FakeServer and signs the shared UserContext in with a
    /// fresh OAuth token "tok".
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so every test gets its own server
        /// and port.
        /// </summary>
        protected readonly FakeServer Server = new FakeServer();

        /// <summary>
        /// These are shared singletons, so the constructor resets the state the tests depend on.
        /// </summary>
        protected readonly UserContext User = UserContext.Instance;

        protected readonly GarlaRoService Service = GarlaRoService.Instance;

        protected ServerTest()
        {
            // All four services share one client, and their endpoints all point under this test's
            // server URL.
            var httpClient = new HTTPClient();
            Service.HttpClient = httpClient;
            Service.GarlaRoEndpoint = Server.Url + "api/migration";
            Service.MessageResource = new MessageResource();
            CalendarService.Instance.HttpClient = httpClient;
            CalendarService.Instance.CalendarEndpoint = Server.Url + "api/calendar";
            ContactService.Instance.HttpClient = httpClient;
            ContactService.Instance.ContactEndpoint = Server.Url + "api/contacts";
            ZMUploadService.Instance.HttpClient = httpClient;
            ZMUploadService.Instance.ZmmUploadUrl = Server.Url + "api/upload";
            // A CreatedTime of now keeps the token young, so GetAccessToken returns "tok" without
            // a refresh request.
            User.OAuth2Token = new OAuth2Token { AccessToken = "tok", CreatedTime = DateTimeUtl.GetCurrentUnixTimeStamp() };
            // Clears any AuthToken set by an earlier test, such as the header-priority test.
            User.AuthToken = null;
        }

        /// <summary>
        /// Queues answers with status 200.
        /// </summary>
        protected void Serve(params string[] bodies)
        {
            foreach (string body in bodies)
            {
                Server.Answer(200, body);
            }
        }

        /// <summary>
        /// A form field of the last request.
        /// </summary>
        protected string Form(string key)
        {
            // Returns null when the last request had no such field or was not form-urlencoded.
            return Server.Last.Form[key];
        }

        /// <summary>
        /// A temporary file holding the text.
        /// </summary>
        protected static string TempFile(string name, string text)
        {
            // The fixed name in the temp folder means each call overwrites the previous file of
            // the same name.
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Closing the listener stops the serving thread.
            Server.Dispose();
        }
    }
}
