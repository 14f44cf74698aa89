/*
 * A program applicable to an order, with its wallet and payment limit.
 */
using System;

namespace Clients.IikoCard.Pos.Models
{
    /// <summary> Программа лояльности, применимая к заказу.</summary>
    public class ApplicableMarketingCampaignInfo
    {
        public Guid WalletId { get; set; }
        public string ProgramName { get; set; }
        public PaymentLimit PaymentLimit { get; set; }
    }
}
