/*
 * Loads the loyalty-service settings (EvbeNorConfig) and saves the result as bit_plugin_config.xml
 * in the plugin's configs directory. Sources are tried in order: the file already there, a token
 * stored in the registry, the base file beside the plugin assembly, then EvbeNorConfig.Default.
 * The first two sources also get Server set from the release type. Every path ends with Save, so
 * later loads read the saved file.
 */
using System.IO;
using System.Reflection;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    public static class EvbeNorConfigHelper
    {
        public const string ProdServer = "https://api.loyalty.example";
        public const string DevServer = "https://api.dev.loyalty.example";

        /// <summary>
        /// Базовый файл конфигураций плагина.
        /// </summary>
        const string BaseConfigFileName = "base.bit_plugin_config.xml";

        /// <summary>
        /// Файл конфигураций плагина, расположенный в партнёрской папке.
        /// </summary>
        const string PluginConfigFileName = "bit_plugin_config.xml";

        /// <summary>
        /// releaseType picks the server through GetServerFromReleaseType; on the base-file and
        /// default paths it is not used and Server stays as read. Errors reading or parsing an XML
        /// file are not caught here.
        /// </summary>
        public static EvbeNorConfig Load(string releaseType)
        {
            var configFile = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);

            var defaultConfig = EvbeNorConfig.Default;

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<EvbeNorConfig>();
                defaultConfig.Server = GetServerFromReleaseType(releaseType);

                Save(defaultConfig);

                return defaultConfig;
            }

            // A missing or blank token falls through to the base file. UnauthorizedAccessException
            // from the registry is ignored silently and other exceptions are logged; both also
            // fall through.
            try
            {
                var token = PluginContext.Registry.ReadRegistryValue("token", string.Empty);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    defaultConfig.Token = token;
                    defaultConfig.Server = GetServerFromReleaseType(releaseType);

                    Save(defaultConfig);

                    return defaultConfig;
                }
            }
            catch (System.UnauthorizedAccessException) { }
            catch (System.Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
            }

            configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<EvbeNorConfig>();
            }

            Save(defaultConfig);

            return defaultConfig;
        }

        static void Save(EvbeNorConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml());
        }

        /// <summary>
        /// The match is case-insensitive: "dev" or "DEV" gives DevServer and any other value gives
        /// ProdServer. A null releaseType throws.
        /// </summary>
        private static string GetServerFromReleaseType(string releaseType)
        {
            if (releaseType.Equals("dev", System.StringComparison.OrdinalIgnoreCase))
            {
                return DevServer;
            }

            return ProdServer;
        }
    }
}
