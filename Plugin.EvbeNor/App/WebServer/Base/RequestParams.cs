using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary> Запрос к маршруту и ответ на него.</summary>
    public class RequestParams
    {
        public string Route { get; set; }

        public JObject Params { get; set; }

        // Ответ: код и тело (JSON)
        public int StatusCode { get; set; } = 404;

        public string Body { get; set; }

        public void Answer(int statusCode, object body)
        {
            StatusCode = statusCode;
            Body = JsonConvert.SerializeObject(body);
        }
    }
}
