namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary> Параметры для события маршрута.</summary>
    public class RouteEventArgs
    {
        /// <summary> Параметры запроса.</summary>
        public RequestParams RequestParams { get; set; }
    }
}
