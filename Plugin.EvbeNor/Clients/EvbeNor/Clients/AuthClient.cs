/*
 * Connects the plugin to the loyalty service and disconnects it, on top of BaseClient.Send.
 */
using System;
using Clients.EvbeNor.Models;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.EvbeNor.Clients
{
    public class AuthClient : BaseClient, IAuthClient
    {
        /// <summary> Сообщает адреса веб-сервера плагина, получает настройки ресторана; null при отказе.</summary>
        public ConnectResponse Connect(string[] ips, int port, Version version, bool isMainTerminal)
        {
            // Sent as JSON with the fields ips, port, version and is_main_terminal. A null version
            // becomes null.
            var response = Send(Method.POST, "api/connect", new { ips, port, version = version?.ToString(), is_main_terminal = isMainTerminal });
            try
            {
                // Send returns null when it threw. That case, a failed status and a parse error
                // all end in the log below and a null result.
                if (response?.IsSuccessful == true)
                    return JsonConvert.DeserializeObject<ConnectResponse>(response.Content);
            }
            catch (JsonException e)
            {
                Log.Error(e, "Не удалось прочитать ответ сервиса лояльности на подключение: {ErrorMessage}", e.Message);
            }

            Log.Error("Плагин не подключён к сервису лояльности");
            return null;
        }

        /// <summary>
        /// Returns the raw response, or null if Send threw.
        /// </summary>
        public IRestResponse Disconnect(string reason) => Send(Method.POST, "api/disconnect", new { reason });
    }
}
