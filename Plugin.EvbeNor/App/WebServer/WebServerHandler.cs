/*
 * Keeps at most one HttpServer. Restart rebuilds it from the port in PluginContext.WebServerConfig
 * and the key in PluginContext.PluginConfig, sends its Info and Error events to Serilog and routes
 * its requests to Handle. Handle turns a route name and its JSON parameters into an order action,
 * maps the result or exception to a status and JSON body, and logs every request. Restart and
 * Dispose run under one lock, so a restart never overlaps a stop.
 */
using System;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.WebServer.Base;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.WebServer
{
    /// <summary> Веб-сервер плагина и его маршруты.</summary>
    public class WebServerHandler : IWebServerHandler, IDisposable
    {
        private readonly object _lock = new object();
        private HttpServer _server;

        public void Restart()
        {
            lock (_lock)
            {
                // The old server is stopped first so that its listener frees the port before the
                // new one binds the same port.
                Stop();
                // The key is read at each restart, so a changed PluginConfig.Key takes effect only
                // after Restart is called.
                var server = new HttpServer(PluginContext.WebServerConfig.Port, PluginContext.PluginConfig.Key);
                server.Info += (s, e) => Log.Information("{Message}", e.Message);
                server.Error += (s, e) => Log.Error(e.Exception, "Ошибка веб-сервера: {ErrorMessage}", e.Message);
                server.Route += (s, e) => Handle(e.RequestParams);
                server.Start();
                // The field is set only after Start succeeds. If Start throws, _server stays null
                // and a later Stop has nothing to close.
                _server = server;
            }
        }

        public void Dispose()
        {
            lock (_lock)
                Stop();
        }

        /// <summary>
        /// Callers hold _lock when they call this; it is safe to call when no server exists.
        /// </summary>
        private void Stop()
        {
            _server?.Stop();
            _server = null;
        }

        /// <summary> Маршруты веб-сервера и веб-сокета: заполняет ответ.</summary>
        public static void Handle(RequestParams request)
        {
            // A missing parameter, or Params being null, throws ArgumentException, which the catch
            // below turns into a 400.
            string Param(string name) => (string)request.Params?[name] ?? throw new ArgumentException($"Не указан параметр {name}");
            // A value that is not a GUID throws FormatException, which gives a 400.
            Guid OrderId() => Guid.Parse(Param("order_id"));

            try
            {
                switch (request.Route)
                {
                    case "checkin":
                        OrderId().DoCheckin(Param("phone"), out var limit);
                        // The answer is {"limit": ...}, where the value is whatever DoCheckin
                        // returns through its out parameter.
                        request.Answer(200, new { limit });
                        break;
                    case "with_bonuses":
                    case "without_bonuses":
                        var order = PluginContext.Operations.GetOrderById(OrderId());
                        // The route name chooses the conversion. The answer carries the Id of the
                        // order that the conversion returns.
                        order = request.Route == "with_bonuses" ? order.AsWithBonuses() : order.AsWithoutBonuses();
                        request.Answer(200, new { order_id = order.Id });
                        break;
                    default:
                        request.Answer(404, new { error = $"Маршрут {request.Route} не найден" });
                        break;
                }
            }
            catch (Exception e)
            {
                // Example: an unknown order id raises EntityNotFoundException and gives 404. A
                // missing parameter, a bad GUID or an InvalidOperationException gives 400.
                // ArgumentNullException also gives 400, because it derives from ArgumentException.
                // Anything else gives 500 and is the only case logged as an error.
                var status = e is EntityNotFoundException ? 404 : e is ArgumentException || e is FormatException || e is InvalidOperationException ? 400 : 500;
                request.Answer(status, new { error = e.Message });
                if (status == 500)
                    Log.Error(e, "Не удалось обработать запрос {Route}: {ErrorMessage}", request.Route, e.Message);
            }

            // Every request is logged here with its final status and body, whether it succeeded or
            // failed. Params is null only when HttpServer rejected the request before parsing its
            // body.
            Log.Information("Запрос {Route} {Params}: {StatusCode} {Body}", request.Route, request.Params?.ToString(Newtonsoft.Json.Formatting.None), request.StatusCode, request.Body);
        }
    }
}
