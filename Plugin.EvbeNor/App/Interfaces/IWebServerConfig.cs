/*
 * Settings of the plugin's web server: listening port, allowed addresses and a demo address
 * switch.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Настройки веб-сервера плагина.</summary>
    public interface IWebServerConfig
    {
        string DemoIp { get; set; }

        bool EnabledDemo { get; set; }

        int Port { get; set; }

        string[] Ips { get; set; }
    }
}
