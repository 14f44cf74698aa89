using Plugin.EvbeNor.App.Interfaces;
using Plugin.Extension;

namespace Plugin.EvbeNor.App.Helpers
{
    /// <summary> Чтение значений плагина ("token", "demo_ip") из реестра Windows.</summary>
    public class WindowsRegistry : IRegistry
    {
        /// <summary> Ключ плагина в разделе текущего пользователя.</summary>
        public const string KeyPath = @"Software\" + Consts.PluginName;

        public string ReadRegistryValue(string name, string defaultValue)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name, defaultValue)?.ToString() ?? defaultValue;
            }
        }
    }
}
