// Stand-in for BepInEx (plugin base, paths, bootstrap); a small working replacement.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plugin class with its GUID and display name (the version is not read).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>Folders of the BepInEx install; the host sets them before loading plugins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// Base of every plugin: reads the class's [BepInPlugin] and gives it a log source named after
    /// the plugin and the config file &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The plugin loader. Nothing in the mod calls it; src/ only imports the namespace.</summary>
    public static class Chainloader
    {
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>Where every log line of every source ends up; hosts and tests listen here.</summary>
    public static class Logger
    {
        /// <summary>Raised for each log line with its level and message text.</summary>
        public static event Action<LogLevel, string> MessageLogged;

        internal static void Write(LogLevel level, string source, string text)
        {
            // Like BepInEx's default console filter, Debug lines are not printed (but still raised).
            if (level != LogLevel.Debug)
            {
                Console.WriteLine($"[{level,-7}:{source}] {text}");
            }
            MessageLogged?.Invoke(level, text);
        }
    }

    /// <summary>A named log source; each line goes to the console and to Logger.MessageLogged.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "");

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
