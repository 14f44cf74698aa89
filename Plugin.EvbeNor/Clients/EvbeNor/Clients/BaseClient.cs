/*
 * Sends requests to the loyalty service, reading the address and token from the current config on
 * every call, so config changes apply to the next request. A string body is posted unchanged and
 * any other body is serialized with Json.NET. Failed responses are logged and still returned,
 * while exceptions are logged and turned into null.
 */
using System;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.EvbeNor.Clients
{
    /// <summary> Запросы к сервису лояльности; адрес и токен читаются из настроек при каждом вызове.</summary>
    public abstract class BaseClient
    {
        /// <summary> Ответ сервиса (StatusCode 0, если он недоступен) или null при исключении.</summary>
        protected IRestResponse Send(Method method, string resource, object body = null)
        {
            try
            {
                var config = Plugin.EvbeNor.PluginContext.EvbeNorConfig;
                // An empty token still sends the header, as "Bearer ".
                var request = new RestRequest(resource, method).AddHeader("Authorization", "Bearer " + config.Token);
                // Prebuilt JSON strings, as from SetOrder, are not serialized a second time.
                if (body != null)
                    request.AddParameter("application/json", body as string ?? JsonConvert.SerializeObject(body), ParameterType.RequestBody);
                // A new RestClient is built per call, with a 30000 ms timeout.
                var response = new RestClient(config.Server) { Timeout = 30000 }.Execute(request);
                // A non-success status, including 0 when no response came, is logged but the
                // response is still returned.
                if (!response.IsSuccessful)
                    Log.Warning("Запрос {Resource} к сервису лояльности не выполнен: {StatusCode} {ErrorMessage}",
                        resource, (int)response.StatusCode, response.ErrorMessage);
                return response;
            }
            catch (Exception e)
            {
                // Callers must handle null as well as failed responses.
                Log.Error(e, "Ошибка запроса {Resource} к сервису лояльности: {ErrorMessage}", resource, e.Message);
                return null;
            }
        }
    }
}
