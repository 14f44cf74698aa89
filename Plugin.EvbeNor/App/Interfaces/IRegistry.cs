namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary> Доступ к значениям плагина в реестре.</summary>
    public interface IRegistry
    {
        string ReadRegistryValue(string name, string defaultValue);
    }
}
