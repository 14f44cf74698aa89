/*
 * Settings for reaching the iikoCard POS server: whether it is used, its host and port, login
 * data, and the wallet id. The nullable members can be left unset.
 */
using System;
using Clients.IikoCard.Pos.Models;

namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Настройки доступа к POS-серверу iikoCard.</summary>
    public interface IPosConfig
    {
        bool? IsEnabled { get; set; }

        string Address { get; set; }

        string CredentialsString { get; set; }

        PosCredentials Credentials { get; set; }

        int? Port { get; set; }

        Guid WalletId { get; set; }
    }
}
