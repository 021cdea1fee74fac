// Stand-in for BepInEx (plain C#): BaseUnityPlugin with Logger, Config and Info, the BepInPlugin attribute,
// Paths, a console log source and a chain-loader that puts a plug-in on a GameObject.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds the plug-ins' .cfg files; the host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The object that carries every loaded plug-in, created on the first load.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds the plug-in as a component of the manager object, which runs its Awake.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            return ManagerObject.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public sealed class ManualLogSource
    {
        /// <summary>Every line any log source writes, for hosts that show or check the log.</summary>
        public static event Action<LogLevel, string> Written;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            Written?.Invoke(level, line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
