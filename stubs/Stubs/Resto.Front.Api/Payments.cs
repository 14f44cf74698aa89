// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType { Guid Id { get; } string Name { get; } }
    public enum IikoCard51SearchScope { Guests, Cards }

    public class IikoCard51PaymentItemAdditionalData
    {
        public string Credential { get; set; }
        public IikoCard51SearchScope SearchScope { get; set; }
    }
}
