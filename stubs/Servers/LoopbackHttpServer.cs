// Shared part of the server stand-ins (livestate server, transport backend): a JSON HTTP server on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// HttpListener on 127.0.0.1 that reads JSON request bodies and writes JSON answers. It can be
    /// started again after <see cref="Stop"/> on the same port; what a subclass holds stays.
    /// </summary>
    public abstract class LoopbackHttpServer : IDisposable
    {
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private readonly object _sync = new object();
        private HttpListener _listener;
        private Thread _thread;

        /// <param name="port">Port to listen on; 0 picks a free one.</param>
        protected LoopbackHttpServer(int port)
        {
            Port = port > 0 ? port : FindFreePort();
        }

        public int Port { get; }

        /// <summary>http://127.0.0.1:{Port}, without a trailing slash.</summary>
        public string BaseAddress => $"http://127.0.0.1:{Port}";

        public void Start()
        {
            lock (_sync)
            {
                if (_listener != null)
                {
                    return;
                }

                var listener = new HttpListener();
                listener.Prefixes.Add(BaseAddress + "/");
                listener.Start();
                _listener = listener;
                _thread = new Thread(() => Listen(listener)) { IsBackground = true, Name = GetType().Name };
                _thread.Start();
            }
        }

        public void Stop()
        {
            HttpListener listener;
            Thread thread;
            lock (_sync)
            {
                listener = _listener;
                thread = _thread;
                _listener = null;
                _thread = null;
            }

            if (listener == null)
            {
                return;
            }

            listener.Close();
            thread.Join(TimeSpan.FromSeconds(5));
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Answers one request: <paramref name="segments"/> are the unescaped path segments,
        /// <paramref name="body"/> the JSON body (null when empty). Returns the status and the
        /// object to send as JSON (null for no body).
        /// </summary>
        protected abstract (HttpStatusCode Status, object Body) Handle(string method, string[] segments, JObject body, HttpListenerRequest request);

        /// <summary>
        /// An answer for a bad request, with a message.
        /// </summary>
        protected static (HttpStatusCode, object) BadRequest(string message)
        {
            return (HttpStatusCode.BadRequest, new { error = message });
        }

        private void Listen(HttpListener listener)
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
                    // The listener was closed.
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Process(context));
            }
        }

        private void Process(HttpListenerContext context)
        {
            HttpStatusCode status;
            object answer;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }

                JObject body = null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        body = JsonConvert.DeserializeObject<JObject>(text, ReadSettings);
                    }
                    catch (JsonException ex)
                    {
                        body = null;
                        text = ex.Message;
                    }

                    if (body == null)
                    {
                        WriteAnswer(context, HttpStatusCode.BadRequest, new { error = "body is not a JSON object: " + text });
                        return;
                    }
                }

                var segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < segments.Length; i++)
                {
                    segments[i] = Uri.UnescapeDataString(segments[i]);
                }

                (status, answer) = Handle(context.Request.HttpMethod, segments, body, context.Request);
            }
            catch (Exception ex)
            {
                status = HttpStatusCode.InternalServerError;
                answer = new { error = ex.Message };
            }

            WriteAnswer(context, status, answer);
        }

        private static void WriteAnswer(HttpListenerContext context, HttpStatusCode status, object answer)
        {
            try
            {
                var bytes = answer == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
