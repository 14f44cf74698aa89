/*
 * Loads PosConfig from pos_config.xml in the configs directory, else from base.pos_config.xml
 * beside the plugin assembly, else from PosConfig.Default. The chosen settings are then written
 * back to pos_config.xml.
 */
using System.IO;
using System.Reflection;
using Serilog;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal static class PosConfigHelper
    {
        /// <summary>
        /// Базовый файл конфигураций плагина.
        /// </summary>
        const string BaseConfigFileName = "base.pos_config.xml";

        /// <summary>
        /// Файл конфигураций плагина, расположенный в партнёрской папке.
        /// </summary>
        const string PluginConfigFileName = "pos_config.xml";

        public static PosConfig Load()
        {
            var configFile = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName);

            var defaultConfig = PosConfig.Default;

            // An existing file is saved again after reading, so it is rewritten in the form that
            // ToXml produces. Read and parse errors are not caught.
            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<PosConfig>();

                Save(defaultConfig);

                return defaultConfig;
            }

            configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BaseConfigFileName);

            if (File.Exists(configFile))
            {
                defaultConfig = File.ReadAllText(configFile).FromXml<PosConfig>();

                Save(defaultConfig);

                return defaultConfig;
            }

            Save(defaultConfig);

            return defaultConfig;
        }

        /// <summary>
        /// Overwrites the whole file; WriteAllText throws if the configs directory does not exist.
        /// </summary>
        static void Save(PosConfig config)
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), PluginConfigFileName), config.ToXml());
        }
    }
}
