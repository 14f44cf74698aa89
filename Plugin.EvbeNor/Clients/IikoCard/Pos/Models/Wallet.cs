/*
 * One guest wallet: its name and balance.
 */
namespace Clients.IikoCard.Pos.Models
{
    public class Wallet
    {
        public string Name { get; set; }
        public decimal Balance { get; set; }
    }
}
