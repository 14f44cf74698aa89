/*
 * Connection calls of the plugin to the loyalty service.
 */
using System;
using Clients.EvbeNor.Models;
using RestSharp;

namespace Clients.EvbeNor.Clients
{
    /// <summary> Подключение плагина к сервису лояльности.</summary>
    public interface IAuthClient
    {
        /// <summary>
        /// Returns the restaurant settings, or null when the connection failed.
        /// </summary>
        ConnectResponse Connect(string[] ips, int port, Version version, bool isMainTerminal);

        IRestResponse Disconnect(string reason);
    }
}
