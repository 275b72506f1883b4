// Stand-in for the BepInEx mod loader: the plug-in base class with its log, the plug-in
// attributes and the config folder that the host sets. Logs are written to the console.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    /// <summary>
    /// This loader loads no other plug-ins, so a dependency is only declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level + ": " + sourceName + "] " + data); }
    }
}
