namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Настройки подключения к сервису лояльности.</summary>
    public interface IEvbeNorConfig
    {
        string Token { get; set; }

        string Server { get; set; }
    }
}
