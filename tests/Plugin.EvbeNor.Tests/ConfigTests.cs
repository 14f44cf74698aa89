/*
 * Checks which source wins for each settings file, and that a value found in a lower source ends
 * up saved in the configs folder. The helpers put a registry value or a base file in place only
 * while an action runs and remove it afterwards, even if the action fails.
 * PluginContext.ResetModule is called whenever files or the registry change, so settings are read
 * again.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Models;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary> Порядок источников настроек: папка конфигураций, реестр, базовый файл рядом со сборкой, значения по умолчанию.</summary>
    public class ConfigTests
    {
        static readonly string AssemblyFolder = Path.GetDirectoryName(typeof(EvbeNorConfigHelper).Assembly.Location);

        /// <summary>
        /// Writes the value under WindowsRegistry.KeyPath in the current user's hive, and deletes
        /// it in finally. DeleteValue is told not to throw if the value is already gone.
        /// </summary>
        static void WithRegistryValue(string name, string value, Action action)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(WindowsRegistry.KeyPath))
                key.SetValue(name, value);
            try { action(); }
            finally
            {
                using (var key = Registry.CurrentUser.CreateSubKey(WindowsRegistry.KeyPath))
                    key.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Serializes the config to XML next to the plugin assembly under the given name, and
        /// deletes the file afterwards.
        /// </summary>
        static void WithBaseFile(string name, object config, Action action)
        {
            var path = Path.Combine(AssemblyFolder, name);
            File.WriteAllText(path, config.ToXml());
            try { action(); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void EvbeNorConfigComesFromFileThenRegistryThenBaseFileThenDefaults()
        {
            // With token null no bit_plugin_config.xml is written, so the first Load gets an empty
            // default token and saves the file, as the next assertion checks.
            using (var host = new PluginHost(token: null, start: false))
            {
                var file = Path.Combine(host.Configs, "bit_plugin_config.xml");

                Assert.Equal("", EvbeNorConfigHelper.Load("dev").Token);
                Assert.True(File.Exists(file));

                File.Delete(file);
                WithBaseFile("base.bit_plugin_config.xml", new EvbeNorConfig { Token = "base-token" }, () =>
                {
                    Assert.Equal("base-token", EvbeNorConfigHelper.Load("dev").Token);
                    // The previous Load saved the base token into the configs folder file, which
                    // would outrank the registry, so that file is deleted again.
                    File.Delete(file);
                    WithRegistryValue("token", "registry-token", () =>
                    {
                        // The argument picks the server, prod giving ProdServer and dev giving
                        // DevServer, whichever source supplied the token.
                        var config = EvbeNorConfigHelper.Load("prod");
                        Assert.Equal("registry-token", config.Token);
                        Assert.Equal(EvbeNorConfigHelper.ProdServer, config.Server);

                        File.WriteAllText(file, new EvbeNorConfig { Token = "file-token" }.ToXml());
                        config = EvbeNorConfigHelper.Load("dev");
                        Assert.Equal("file-token", config.Token);
                        Assert.Equal(EvbeNorConfigHelper.DevServer, config.Server);
                    });
                });
            }
        }

        [Fact]
        public void WebServerConfigTakesDemoIpFromRegistryAndFileFirst()
        {
            using (var host = new PluginHost(start: false))
            {
                Assert.Equal(PluginHost.Port, PluginContext.WebServerConfig.Port);

                File.Delete(Path.Combine(host.Configs, "web_server_config.xml"));
                WithRegistryValue("demo_ip", "10.1.2.3", () =>
                {
                    // With the file gone, the reset forces a reload: demo_ip comes from the
                    // registry and the port falls back to 9002.
                    PluginContext.ResetModule();
                    Assert.Equal("10.1.2.3", PluginContext.WebServerConfig.DemoIp);
                    Assert.Equal(9002, PluginContext.WebServerConfig.Port);
                });
            }
        }

        [Fact]
        public void PluginAndPosConfigsComeFromBaseFileAndAreSavedToConfigsFolder()
        {
            using (var host = new PluginHost(start: false))
            {
                WithBaseFile("base.plugin_config.xml", new PluginConfig { RestaurantCode = "BASE" }, () =>
                    WithBaseFile("base.pos_config.xml", new PosConfig { Address = "pos.base", Port = 1 }, () =>
                    {
                        Assert.Equal("BASE", PluginContext.PluginConfig.RestaurantCode);
                        Assert.Equal("pos.base", PluginContext.PosConfig.Address);
                    }));

                // The base files are already deleted, yet the values still load, so they were
                // saved into the configs folder. Deleting that saved file brings back the empty
                // default.
                PluginContext.ResetModule();
                Assert.Equal("BASE", PluginContext.PluginConfig.RestaurantCode);
                Assert.Equal(1, PluginContext.PosConfig.Port);

                File.Delete(Path.Combine(host.Configs, "plugin_config.xml"));
                PluginContext.ResetModule();
                Assert.Equal("", PluginContext.PluginConfig.RestaurantCode);
            }
        }
    }
}
