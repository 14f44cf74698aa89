namespace Clients.IikoCard.Pos.Models
{
    /// <summary> Лимит оплаты баллами.</summary>
    public class PaymentLimit
    {
        public decimal MaxSum { get; set; }
        public decimal MinSum { get; set; }
    }
}
