// Stand-in for BepInEx 5's plugin API: the plugin attributes, BaseUnityPlugin and Paths.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// Flags is accepted but never stored, unlike BepInEx, which keeps it in a Flags property.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    /// <summary>
    /// ProcessName is a fixed value that anyone may set here, while BepInEx takes it from the
    /// running executable and gives plugins no setter.
    /// </summary>
    public static class Paths
    {
        /// The game's executable, which [BepInProcess] filters are checked against.
        public static string ProcessName { get; set; } = "Rounds.exe";
        /// Where the plugins' .cfg files live; whoever starts the game may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault()
                   ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }
    }
}
