// Stand-in for BepInEx's plug-in base, attributes, paths and chain loader (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var v);
            this.Version = v;
        }
        internal static BepInPlugin FromType(Type t) =>
            (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public IEnumerable<BepInProcess> Processes { get; internal set; } = new BepInProcess[0];
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;

        internal static PluginInfo FromType(Type t) => new PluginInfo
        {
            Metadata = BepInPlugin.FromType(t),
            Dependencies = t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Processes = t.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray(),
            Location = t.Assembly.Location,
            TypeName = t.FullName,
        };
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType());
            if (metadata == null) throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info == null)
            {
                info = PluginInfo.FromType(GetType());
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    // Folders BepInEx works with; the host sets them (SetStandInRoot) before it loads plug-ins.
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string BepInExConfigPath { get; set; }
        public static string ExecutablePath { get; set; }
        public static string ProcessName { get; set; } = "Game";

        static Paths() => SetStandInRoot(Path.Combine(Path.GetTempPath(), "bepinex-standin"));

        public static void SetStandInRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
            ExecutablePath = Path.Combine(GameRootPath, ProcessName + ".exe");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Where(p => p.Instance != null).Select(p => p.Instance).ToList();
        public static GameObject ManagerObject { get; private set; }

        // Host-facing: what BepInEx does for each plug-in type it finds.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Dependencies and processes are read here but never checked, and a second type with
            // the same GUID replaces the first entry; BepInEx skips a plug-in whose hard
            // dependency is missing, whose BepInProcess list leaves out the running game, or whose
            // GUID is already loaded.
            PluginInfo info = PluginInfo.FromType(pluginType);
            if (info.Metadata == null) throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            PluginInfos[info.Metadata.GUID] = info;
            Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            info.Instance = plugin;
            return plugin;
        }
    }
}
