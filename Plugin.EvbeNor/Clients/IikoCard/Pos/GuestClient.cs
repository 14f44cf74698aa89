/*
 * Reads a guest's wallets from the iikoCard POS server by phone number.
 */
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;
using RestSharp;

namespace Clients.IikoCard.Pos
{
    public class GuestClient : PosClient, IGuestClient
    {
        /// <summary>
        /// Phone and scope go into the query string, with the scope as its enum name.
        /// </summary>
        public IRestResponse<WalletsData> GetWallets(string phone, SearchScopeMode mode) =>
            Get<WalletsData>(new RestRequest("pos/guests/wallets").AddQueryParameter("phone", phone).AddQueryParameter("scope", mode.ToString()));
    }
}
