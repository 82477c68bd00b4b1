// Stand-in for BepInEx's plugin loading: the plugin attributes, BaseUnityPlugin and the Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        internal string GUID { get; }
        internal string Name { get; }
        internal string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>Names a plugin this one needs. The loader doesn't check it: the host loads plugins in order.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    /// <summary>What the loader knows of one loaded plugin.</summary>
    public class PluginInfo
    {
        internal BepInPlugin Metadata { get; set; }
        /// <summary>The plugin's DLL path.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>A plugin: a MonoBehaviour whose Config, Logger and Info are set before its Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var loading = Bootstrap.Chainloader.Loading;
            if (loading.info == null)
                throw new InvalidOperationException("Plugins are made by Chainloader.LoadPlugin.");
            Info = loading.info;
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(loading.configDir, Info.Metadata.GUID + ".cfg"), Info.Metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static (PluginInfo info, string configDir) Loading;
        private static GameObject manager;

        /// <summary>
        /// Host hook: registers the plugin type's PluginInfo (GUID from its [BepInPlugin]) and adds it as a
        /// component of the loader's GameObject, so its Awake runs with Config at configDir/GUID.cfg.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string dllPath, string configDir)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType + " has no [BepInPlugin].");
            var info = new PluginInfo { Metadata = metadata, Location = dllPath };
            PluginInfos[metadata.GUID] = info;
            if (!manager) manager = new GameObject("BepInEx_Manager");
            Loading = (info, configDir);
            try { return (BaseUnityPlugin)manager.AddComponent(pluginType); }
            finally { Loading = default; }
        }
    }
}
