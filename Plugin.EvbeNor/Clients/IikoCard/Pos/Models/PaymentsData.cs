/*
 * Reply of the POS server listing the programs applicable to an order.
 */
using System.Collections.Generic;

namespace Clients.IikoCard.Pos.Models
{
    public class PaymentsData
    {
        public List<ApplicableMarketingCampaignInfo> Infos { get; set; }
    }
}
