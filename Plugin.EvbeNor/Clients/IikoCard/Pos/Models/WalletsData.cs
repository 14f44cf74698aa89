/*
 * Reply of the POS server listing a guest's wallets.
 */
using System.Collections.Generic;

namespace Clients.IikoCard.Pos.Models
{
    public class WalletsData
    {
        public List<Wallet> Wallets { get; set; }
    }
}
