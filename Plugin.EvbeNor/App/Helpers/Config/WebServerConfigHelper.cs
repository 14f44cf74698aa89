/*
 * Loads the embedded web server settings and saves them to web_server_config.xml in the configs
 * directory. Sources are tried in order: that file, a demo_ip value in the registry,
 * base.web_server_config.xml beside the plugin assembly, then WebServerConfig.Default. Whatever
 * the source, Ips is replaced with the host's current IPv4 addresses before saving, so the stored
 * list is never the one read from a file.
 */
using System.IO;
using System.Reflection;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;
using Serilog;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal static class WebServerConfigHelper
    {
        /// <summary>
        /// Базовый файл конфигураций плагина.
        /// </summary>
        const string BaseConfigFileName = "base.web_server_config.xml";

        /// <summary>
        /// Файл конфигураций плагина, расположенный в партнёрской папке.
        /// </summary>
        const string PluginConfigFileName = "web_server_config.xml";

        public static WebServerConfig Load()
        {
            var configFile = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);

            var defaultConfig = WebServerConfig.Default;

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<WebServerConfig>();

                defaultConfig.Ips = GetHostAddressList();

                Save(defaultConfig);

                return defaultConfig;
            }

            // A blank demo_ip falls through. UnauthorizedAccessException is swallowed and other
            // errors are logged; both fall through to the base file. On success the registry value
            // is stored in a fresh Default instance.
            try
            {
                var demoIp = PluginContext.Registry.ReadRegistryValue("demo_ip", string.Empty);

                if (!string.IsNullOrWhiteSpace(demoIp))
                {
                    defaultConfig.Ips = GetHostAddressList();
                    defaultConfig.DemoIp = demoIp;

                    Save(defaultConfig);

                    return defaultConfig;
                }
            }
            catch (System.UnauthorizedAccessException) { }
            catch (System.Exception exception)
            {
                Log.Error(exception, exception.Message);
            }


            configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<WebServerConfig>();
            }

            defaultConfig.Ips = GetHostAddressList();

            Save(defaultConfig);

            return defaultConfig;
        }

        static void Save(WebServerConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml());
        }

        /// <summary>
        /// Resolves the machine's own host name through DNS and keeps only InterNetwork (IPv4)
        /// addresses in dotted form. IPv6 entries are dropped, and the array is empty if no IPv4
        /// address remains.
        /// </summary>
        static string[] GetHostAddressList()
        {
            return Dns.GetHostEntry(Dns.GetHostName())
                .AddressList.Where(i => i.AddressFamily == AddressFamily.InterNetwork).Select(item => item.ToString()).ToArray();
        }
    }
}
