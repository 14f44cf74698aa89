/*
 * Wraps any payload under the JSON key "data".
 */
using Newtonsoft.Json;

namespace Plugin.EvbeNor.App.Models
{
    /// <summary> Внешние данные заказа.</summary>
    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
