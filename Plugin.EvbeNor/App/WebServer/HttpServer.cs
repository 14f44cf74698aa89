/*
 * Runs an HttpListener on the given port and accepts requests in a background loop, giving each
 * one its own task. For each request it takes the path without its slashes as the route, requires
 * an "Authorization: Bearer <key>" header, parses the body as a JSON object and raises Route so
 * that subscribers fill in the status and body. It then writes that body back as JSON. Stop sets
 * the stop flag before it closes the listener, so the failure of the pending accept ends the loop
 * without being reported as an error.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.WebServer.Base;

namespace Plugin.EvbeNor.App.WebServer
{
    /// <summary> Веб-сервер: отвечает тем, что положили в RequestParams обработчики Route; принимает только запросы с ключом сервиса лояльности.</summary>
    public class HttpServer
    {
        /// <summary>
        /// A closed HttpListener cannot be started again, so an instance of this class serves one
        /// Start/Stop cycle; WebServerHandler builds a new one for each restart.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        // Mono оставляет IsListening = true после Close
        private volatile bool _stopped;
        /// <summary>
        /// If the key is null or empty, every request gets 401 (see Handle).
        /// </summary>
        private readonly string _key;

        public event EventHandler<InfoEventArgs> Info;
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// Subscribers answer by filling in the RequestParams they receive. With no subscriber, or
        /// one that does not answer, the response keeps its default 404 and an empty body.
        /// </summary>
        public event EventHandler<RouteEventArgs> Route;

        public HttpServer(int port, string key)
        {
            // "+" - все адреса
            _listener.Prefixes.Add($"http://+:{port}/");
            _key = key;
        }

        public void Start()
        {
            _listener.Start();
            // The accept loop runs on the thread pool, so Start returns as soon as the listener is
            // bound. If binding fails, Start throws before the loop begins and before Info is
            // raised.
            Task.Run(Listen);
            Info?.Invoke(this, new InfoEventArgs { Message = $"Веб-сервер запущен: {string.Join(", ", _listener.Prefixes)}" });
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Close();
            Info?.Invoke(this, new InfoEventArgs { Message = "Веб-сервер остановлен" });
        }

        private async Task Listen()
        {
            // After Stop, the pending GetContextAsync fails when the listener is closed. The catch
            // below swallows that failure, and this check then ends the loop.
            while (!_stopped)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Each request is handled without being awaited, so a slow Route handler does
                    // not hold up accepting the next connection. Handle catches its own
                    // exceptions, so this task never reports anything.
                    _ = Task.Run(() => Handle(context));
                }
                catch (Exception e)
                {
                    // An accept that fails while the server is running is reported, and the loop
                    // then tries to accept again.
                    if (!_stopped)
                        Error?.Invoke(this, new ErrorEventArgs { Exception = e, Message = e.Message });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            // Example: "/checkin/" gives the route "checkin". The query string is not part of
            // AbsolutePath, so any parameters have to come in the body.
            var request = new RequestParams { Route = context.Request.Url.AbsolutePath.Trim('/') };
            try
            {
                // The header must match exactly and case-sensitively. With the key "abc", only
                // "Bearer abc" passes.
                if (string.IsNullOrEmpty(_key) || context.Request.Headers["Authorization"] != "Bearer " + _key)
                    throw new UnauthorizedAccessException("Запрос без ключа сервиса лояльности");
                string body;
                using (var reader = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                // An empty or blank body counts as {}. A JSON array or malformed text makes
                // JObject.Parse throw a JsonException, which becomes a 400.
                request.Params = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                Route?.Invoke(this, new RouteEventArgs { RequestParams = request });
            }
            catch (Exception e)
            {
                // Exceptions raised by Route subscribers also end up here and get 500, unless they
                // are one of the two types mapped above. In every case the body is {"error":
                // message}.
                request.Answer(e is JsonException ? 400 : e is UnauthorizedAccessException ? 401 : 500, new { error = e.Message });
            }

            try
            {
                // A null Body is sent as an empty response body with the stored status code.
                var bytes = Encoding.UTF8.GetBytes(request.Body ?? "");
                context.Response.StatusCode = request.StatusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Error?.Invoke(this, new ErrorEventArgs { Exception = e, Message = e.Message });
                // If writing fails, for example because the client has disconnected, the error is
                // reported and the connection is dropped instead of being closed normally.
                context.Response.Abort();
            }
        }
    }
}
