// Stand-in for the mod loader's BepInEx assembly: only what the plug-in calls. Settings live in
// memory and log lines go to the console.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(info.Name);
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// A second Bind of the same section and key returns the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string name = section + "." + key;
            if (!entries.TryGetValue(name, out var entry))
                entries[name] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info: {source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {source}] {data}");
    }
}
