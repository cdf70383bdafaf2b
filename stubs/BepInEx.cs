// Stand-in for the BepInEx 5 plug-in loader (BepInEx): the plug-in attributes, its config file,
// its log and a Chainloader that loads one plug-in type the way the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is dropped in this stub, whereas BepInEx keeps it on the attribute as the
        /// plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub neither records nor checks the dependency. The BepInEx chainloader uses it to
        /// order plug-ins and skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        /// <summary>The plug-in's assembly file; its folder holds the plug-in's own files.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Reads "[Section]" and "Key = value" lines; '#' starts a comment. Nothing is written back.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Split('#')[0].Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>A value that is missing or does not parse as T gives the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The one object that carries every loaded plug-in.</summary>
        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin Load(Type pluginType)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
