namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Обработчик веб-сервера плагина.</summary>
    public interface IWebServerHandler
    {
        /// <summary> Перезапуск веб-сервера.</summary>
        void Restart();
    }
}
