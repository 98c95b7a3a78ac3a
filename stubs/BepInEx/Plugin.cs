// Stand-in for the BepInEx plug-in loader: the plug-in attributes, the loader's folders and the
// BaseUnityPlugin base class (config file and log source per plug-in). Plain working code written
// from what the plug-in calls; it is not the real loader.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>Names a plug-in this one needs. Recorded only; the stand-in checks nothing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string dependencyGUID) => DependencyGUID = dependencyGUID;
    }

    /// <summary>The loader's folders; a host sets them before the plug-ins wake.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>Base class of a plug-in. Config and Logger are made on first use, so Awake can use them.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private PluginInfo m_info;
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        /// <summary>Read from the class's attributes; a class without BepInPlugin is named after its type.</summary>
        public PluginInfo Info => m_info ?? (m_info = new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0")
        });

        /// <summary>The plug-in's settings in Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config => m_config ?? (m_config =
            new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", Info.Metadata.GUID + ".cfg"), false, Info.Metadata));

        /// <summary>A log source named after the plug-in.</summary>
        public ManualLogSource Logger => m_logger ?? (m_logger = new ManualLogSource(Info.Metadata.Name));
    }
}
