// Stand-in for iikoFront as the plugin's host: sets up the in-memory front and asks licensing, as iikoFront does before it loads a plugin.
using System;
using System.IO;
using System.Reflection;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Stubs.Front;

namespace ExampleHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            var configs = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "EvbeNor", "configs");
            var front = new InMemoryFront(configs);
            front.AddUser("Plugin user", Consts.IikoUserPin);
            front.AddPaymentType("Cash");
            front.AddPaymentType("Card");
            front.AddPaymentType("EvbeNor");
            front.AddClient("Guest", "+7 900 123-45-67");
            front.Install();

            var moduleId = typeof(Plugin.EntryPoint).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            if (!PluginContext.Licensing.IsModuleLicensed(moduleId))
            {
                PluginContext.Log.Warn($"The licence for module {moduleId} is refused: the plugin is not loaded.");
                return 0;
            }

            using (new Plugin.EntryPoint())
            {
                PluginContext.Log.Info("Plugin loaded. Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
