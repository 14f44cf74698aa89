using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Models;
using RestSharp;

namespace Clients.IikoCard.Pos.Interfaces
{
    /// <summary> Кошельки гостя на POS-сервере iikoCard.</summary>
    public interface IGuestClient
    {
        IRestResponse<WalletsData> GetWallets(string phone, SearchScopeMode mode);
    }
}
