/*
 * Loads PluginConfig from plugin_config.xml in the plugin's configs directory, falling back to
 * base.plugin_config.xml beside the plugin assembly and then to PluginConfig.Default.
 */
using System.IO;
using System.Reflection;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal static class PluginConfigHelper
    {
        /// <summary>
        /// Базовый файл конфигураций плагина.
        /// </summary>
        const string BaseConfigFileName = "base.plugin_config.xml";

        /// <summary>
        /// Файл конфигураций плагина, расположенный в партнёрской папке.
        /// </summary>
        const string PluginConfigFileName = "plugin_config.xml";

        public static PluginConfig Load()
        {
            var configFile = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);

            var defaultConfig = PluginConfig.Default;

            // An existing file is returned as read and is not rewritten. Every fallback path
            // writes what it returns to the configs directory, so the next Load takes this branch.
            // Read and XML parse errors propagate to the caller.
            if (File.Exists(configFile))
            {
                return File.ReadAllText(configFile).FromXml<PluginConfig>();
            }

            configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<PluginConfig>();

                Save(defaultConfig);

                return defaultConfig;
            }

            Save(defaultConfig);

            return defaultConfig;
        }

        static void Save(PluginConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml());
        }
    }
}
