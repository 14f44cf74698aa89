namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary> Параметры для события информации.</summary>
    public class InfoEventArgs
    {
        /// <summary> Информационное сообщение.</summary>
        public string Message { get; set; }
    }
}
