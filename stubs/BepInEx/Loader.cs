// Stand-in for the plug-in loader's API (BepInEx: BaseUnityPlugin, BepInPlugin, Paths, ManualLogSource).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;
        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(StandIn.Host.RootFolder, "BepInEx", "config");
        public static string PluginPath => Path.Combine(StandIn.Host.RootFolder, "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This stub prints each message straight to the host in the console line format, instead
        /// of passing it to the library's log listeners, so nothing reaches a log file.
        /// </summary>
        private void Write(string level, object data) => StandIn.Host.Print($"[{level,-7}:{SourceName,10}] {data}");
    }
}
