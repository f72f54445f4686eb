// Stand-in for BepInEx (BaseUnityPlugin, BepInPlugin, BepInDependency, Paths, ManualLogSource): the
// host example plays the chainloader's part. Logs print to stdout as BepInEx's console does.
using System;
using System.IO;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// This stub drops the Flags argument. BepInEx keeps it as the attribute's Flags, which
        /// tells the chainloader whether a missing dependency stops the plugin from loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        // BepInEx/config under the working folder.
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;

        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }
    }
}
