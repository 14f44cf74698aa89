using System;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Models;
using RestSharp;

namespace Clients.IikoCard.Pos.Interfaces
{
    /// <summary> Программы лояльности, применимые к заказу, на POS-сервере iikoCard.</summary>
    public interface IPaymentClient
    {
        IRestResponse<PaymentsData> GetPayments(Guid orderId, DiscountsMode mode);
    }
}
