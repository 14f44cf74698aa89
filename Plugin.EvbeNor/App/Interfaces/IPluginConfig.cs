namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Настройки ресторана, полученные от сервиса лояльности.</summary>
    public interface IPluginConfig
    {
        string RestaurantCode { get; set; }

        string JoinUsUrl { get; set; }

        string Key { get; set; }
    }
}
