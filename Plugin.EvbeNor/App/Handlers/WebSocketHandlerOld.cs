/*
 * Keeps a client web socket to the loyalty service and answers its JSON requests by routing them
 * through WebServerHandler. Start builds the address from the configured server and token, creates
 * a fresh socket and cancellation source, and launches the receive loop in the background. Stop
 * closes the output side, cancels and disposes. Each message is reassembled from frames, parsed
 * and dispatched, and the reply echoes its id. When the loop ends, nothing reconnects until Start
 * is called again.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.WebServer;
using Plugin.EvbeNor.App.WebServer.Base;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary> Запросы сервиса лояльности через веб-сокет.</summary>
    public class WebSocketHandlerOld
    {
        private ClientWebSocket _socket;
        private CancellationTokenSource _cts;

        /// <summary> Подключается в фоне.</summary>
        public WebSocketHandlerOld Start()
        {
            var config = PluginContext.EvbeNorConfig;
            // https -> wss
            var uri = new Uri(Regex.Replace(config.Server.TrimEnd('/'), "^http", "ws") + "/ws/plugin?token=" + Uri.EscapeDataString(config.Token ?? ""));
            // The socket and the token are passed as locals, so the running loop keeps its own
            // pair even if the fields are replaced later.
            var socket = _socket = new ClientWebSocket();
            var token = (_cts = new CancellationTokenSource()).Token;
            // The task is not awaited; Run logs its own errors.
            Task.Run(() => Run(socket, uri, token));
            return this;
        }

        public void Stop()
        {
            try
            {
                // A close frame is only sent on an open socket, and Stop waits at most 5000 ms for
                // it.
                if (_socket?.State == WebSocketState.Open)
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
            }
            catch (Exception e)
            {
                Log.Warning("Не удалось закрыть веб-сокет: {ErrorMessage}", e.Message);
            }
            // Cancelling after the close aborts a pending ReceiveAsync; the filtered catch in Run
            // then exits quietly.
            _cts?.Cancel();
            _socket?.Dispose();
        }

        private static async Task Run(ClientWebSocket socket, Uri uri, CancellationToken token)
        {
            try
            {
                await socket.ConnectAsync(uri, token);
                Log.Information("Веб-сокет подключен к {Server}", uri.Authority);
                // Each ReceiveAsync fills at most 8192 bytes, so a longer message arrives in
                // several reads that are appended to the stream.
                var buffer = new byte[8192];
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    var stream = new MemoryStream();
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        stream.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // A close frame ends the loop without a reply.
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    // The bytes are decoded as UTF-8 whatever the message type.
                    var answer = Answer(Encoding.UTF8.GetString(stream.ToArray()));
                    if (answer != null)
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(answer)), WebSocketMessageType.Text, true, token);
                }
                Log.Information("Веб-сокет {Server} закрыт", uri.Authority);
            }
            catch when (token.IsCancellationRequested)
            {
                // Остановлен
            }
            catch (Exception e)
            {
                // Any other failure, such as a dropped connection, is logged and ends the loop.
                Log.Error(e, "Ошибка веб-сокета {Server}: {ErrorMessage}", uri.Authority, e.Message);
            }
        }

        /// <summary>
        /// Returns the reply text, or null when the message is not valid JSON, so nothing is sent
        /// back.
        /// </summary>
        private static string Answer(string text)
        {
            JObject message;
            try
            {
                message = JObject.Parse(text);
            }
            catch (JsonException e)
            {
                Log.Warning("Неверное сообщение веб-сокета: {ErrorMessage}", e.Message);
                return null;
            }

            // A missing "route" gives a null Route. A "params" value that is not an object gives
            // null Params.
            var request = new RequestParams { Route = (string)message["route"], Params = message["params"] as JObject };
            // Handle fills StatusCode and Body on the request. If it sets no answer, StatusCode
            // stays at the 404 default of RequestParams.
            WebServerHandler.Handle(request);
            // Body is already JSON text, so it goes into the reply as a string value rather than a
            // nested object.
            return new JObject { ["id"] = message["id"], ["status"] = request.StatusCode, ["body"] = request.Body }.ToString(Formatting.None);
        }
    }
}
