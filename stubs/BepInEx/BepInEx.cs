// Stand-in for BepInEx (the loader can't be had here): its paths, the plug-in base class and
// attribute, a logger that prints, and the source that carries Unity's log into it. The host
// (example/ or the tests) sets Paths and loads a plug-in with Chainloader.Load, as BepInEx does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; private set; } = Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
        }
    }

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
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs BepInPlugin");
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info.GUID);
        }
    }

    public static class Chainloader
    {
        /// <summary>Loads every plug-in class of the assembly as BepInEx does: a GameObject gets it as a component.</summary>
        public static GameObject Load(Assembly assembly)
        {
            UnityLogSource.Listen();
            var manager = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } info)
                {
                    System.Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    manager.AddComponent(type);
                }
            }
            return manager;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public static event Action<string> Logged;
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            System.Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Carries Unity's log messages (Application.logMessageReceived) into the BepInEx log.</summary>
    public static class UnityLogSource
    {
        private static readonly ManualLogSource Source = new("Unity");

        internal static void Listen()
        {
            Application.logMessageReceived -= OnUnityLogMessageReceived;
            Application.logMessageReceived += OnUnityLogMessageReceived;
        }

        private static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type) =>
            Source.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, message);
    }
}
