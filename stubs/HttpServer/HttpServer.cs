// Stand-in for the third-party "HttpServer" web server library, which no package serves: only the
// members that the program, SDataRequest and MelvazoModule use, over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using HttpServer.HttpModules;
using HttpServer.Sessions;

namespace HttpServer
{
    public interface IHttpRequest
    {
        string Method { get; }
        Uri Uri { get; }
        NameValueCollection QueryString { get; }
        HttpInput Form { get; }
    }

    public interface IHttpResponse
    {
        HttpStatusCode Status { get; set; }
        string ContentType { get; set; }
        Stream Body { get; }
    }

    /// <summary>Form fields by name; a field that is absent gives an item whose Value is null.</summary>
    public class HttpInput
    {
        private readonly NameValueCollection fields;

        public HttpInput(NameValueCollection fields)
        {
            this.fields = fields;
        }

        public HttpInputItem this[string name]
        {
            get { return new HttpInputItem(fields[name]); }
        }
    }

    public class HttpInputItem
    {
        public HttpInputItem(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>Serves the added modules: each request goes to each module in turn until one answers.</summary>
    public class Server
    {
        private readonly List<HttpModule> modules = new List<HttpModule>();
        private HttpListener listener;

        public void Add(HttpModule module)
        {
            modules.Add(module);
        }

        public void Start(IPAddress address, int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + (address.Equals(IPAddress.Any) ? "+" : address.ToString()) + ":" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Requests are served one at a time on this single listening thread, so a slow
                // module delays every later request.
                Serve(context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = new Request(context.Request);
            var response = new Response();
            var answer = context.Response;
            try
            {
                answer.StatusCode = 404;
                foreach (HttpModule module in modules)
                {
                    // Every module gets a null session here, while the real library hands each
                    // request a session object.
                    if (module.Process(request, response, null))
                    {
                        answer.StatusCode = (int)response.Status;
                        answer.ContentType = response.ContentType;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                answer.StatusCode = 500;
            }
            byte[] body = response.Body.ToArray();
            answer.ContentLength64 = body.Length;
            answer.OutputStream.Write(body, 0, body.Length);
            answer.Close();
        }

        private class Request : IHttpRequest
        {
            public Request(HttpListenerRequest request)
            {
                Method = request.HttpMethod;
                Uri = request.Url;
                QueryString = request.QueryString;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Form = new HttpInput(HttpUtility.ParseQueryString(reader.ReadToEnd()));
                }
            }

            public string Method { get; private set; }
            public Uri Uri { get; private set; }
            public NameValueCollection QueryString { get; private set; }
            public HttpInput Form { get; private set; }
        }

        private class Response : IHttpResponse
        {
            public Response()
            {
                Status = HttpStatusCode.OK;
                Body = new MemoryStream();
            }

            public HttpStatusCode Status { get; set; }
            public string ContentType { get; set; }
            public MemoryStream Body { get; private set; }
            Stream IHttpResponse.Body { get { return Body; } }
        }
    }
}

namespace HttpServer.Sessions
{
    public interface IHttpSession
    {
    }
}

namespace HttpServer.HttpModules
{
    public abstract class HttpModule
    {
        public abstract bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session);
    }
}
