// Stand-in for BepInEx (not referenced): BaseUnityPlugin, plugin attributes, PluginInfo, Paths, and Chainloader.Load that loads a plugin as BepInEx would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static partial class Paths
    {
        static string configPath;
        public static string ConfigPath
        {
            // With nothing set, this falls back to BepInEx/config under the process's current
            // directory. BepInEx itself derives the path from the BepInEx root folder it finds at
            // startup.
            get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info;
        ManualLogSource logger;
        ConfigFile config;
        public PluginInfo Info => info ??= Chainloader.InfoFor(this);
        public ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Loads the plugin as BepInEx would: metadata from [BepInPlugin], Location = the plugin's
        // assembly path (or the given one), the component added to the manager object so Awake runs.
        public static BaseUnityPlugin Load(Type pluginType, string location = null)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta, Location = location ?? pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            info.Instance = plugin;
            return plugin;
        }

        internal static PluginInfo InfoFor(BaseUnityPlugin plugin)
        {
            var meta = plugin.GetType().GetCustomAttribute<BepInPlugin>();
            if (!PluginInfos.TryGetValue(meta.GUID, out var info))
                PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta, Location = plugin.GetType().Assembly.Location };
            if (info.Instance == null) info.Instance = plugin;
            return info;
        }
    }
}
