/*
 * GET helper for the iikoCard POS server. It builds a client for each call from the current
 * PosConfig over plain HTTP with basic authentication and a 10000 ms timeout. Failures are logged
 * and the response is still returned.
 */
using RestSharp;
using RestSharp.Authenticators;
using Serilog;

namespace Clients.IikoCard.Pos
{
    /// <summary> Запросы к POS-серверу iikoCard; адрес и учётка читаются из настроек при каждом вызове.</summary>
    public abstract class PosClient
    {
        protected IRestResponse<T> Get<T>(IRestRequest request) where T : new()
        {
            var config = Plugin.EvbeNor.PluginContext.PosConfig;
            // Null credentials give null login and password to the authenticator.
            var client = new RestClient($"http://{config.Address}:{config.Port}")
            {
                Authenticator = new HttpBasicAuthenticator(config.Credentials?.Login, config.Credentials?.Password),
                Timeout = 10000
            };
            // RestSharp deserializes the body into Data and reports network errors in the
            // response, not as exceptions.
            var response = client.Execute<T>(request);
            if (!response.IsSuccessful)
                Log.Warning("Запрос {Resource} к POS-серверу iikoCard не выполнен: {StatusCode} {ErrorMessage}",
                    request.Resource, (int)response.StatusCode, response.ErrorMessage);
            return response;
        }
    }
}
