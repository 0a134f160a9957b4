// Stand-in for BepInEx's plug-in base class and its metadata attributes (headless; not BepInEx's code).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Identifies a plug-in; BaseUnityPlugin reads it to name the log source and the config file.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Declares another plug-in this one needs; there is no chain loader here, so it is only metadata.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// A plug-in is a MonoBehaviour whose Config and Logger exist before its Awake runs, so they are
    /// made in the constructor from the subclass's BepInPlugin attribute, as BepInEx does.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(meta.Name);
            // BepInEx keeps configs in <game folder>/BepInEx/config; the working folder plays the game folder.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg");
            Config = new ConfigFile(path, false);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
