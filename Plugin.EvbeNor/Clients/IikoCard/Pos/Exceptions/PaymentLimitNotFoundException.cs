using System;

namespace Clients.IikoCard.Pos.Exceptions
{
    /// <summary> У программы заказа нет лимита оплаты.</summary>
    public class PaymentLimitNotFoundException : Exception
    {
    }
}
