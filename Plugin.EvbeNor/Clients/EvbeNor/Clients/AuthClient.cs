using System;
using Clients.EvbeNor.Models;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.EvbeNor.Clients
{
    public class AuthClient : BaseClient, IAuthClient
    {
        /// <summary> Сообщает сервису адреса веб-сервера плагина, получает настройки ресторана; null, если сервис отказал.</summary>
        public ConnectResponse Connect(string[] ips, int port, Version version, bool isMainTerminal)
        {
            var response = Send(Method.POST, "api/connect", new { ips, port, version = version?.ToString(), is_main_terminal = isMainTerminal });
            try
            {
                if (response?.IsSuccessful != true)
                    throw new InvalidOperationException($"ответ {(int?)response?.StatusCode} {response?.ErrorMessage}");
                return JsonConvert.DeserializeObject<ConnectResponse>(response.Content);
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось подключиться к сервису лояльности: {ErrorMessage}", e.Message);
                return null;
            }
        }

        public IRestResponse Disconnect(string reason) => Send(Method.POST, "api/disconnect", new { reason });
    }
}
