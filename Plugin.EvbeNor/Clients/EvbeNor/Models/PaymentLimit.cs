using Newtonsoft.Json;

namespace Clients.EvbeNor.Models
{
    /// <summary> Лимит оплаты баллами для сервиса лояльности.</summary>
    public class PaymentLimit
    {
        [JsonProperty("max_sum")] public decimal MaxSum { get; set; }
        [JsonProperty("min_sum")] public decimal MinSum { get; set; }
    }
}
