using System;

namespace Clients.IikoCard.Pos.Exceptions
{
    /// <summary> Программа с кошельком из настроек не найдена среди программ заказа.</summary>
    public class WalletIdNotFoundException : Exception
    {
    }
}
