// Stand-in for BepInEx 6, the loader that constructs the plug-in and calls Load: the plug-in
// attribute and base class, the settings file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("no BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            // Here the path is relative to the working directory; BepInEx puts the file in its own
            // config folder under the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Registers T and adds it to a new object that lives as long as the game.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            // Each call makes a new object here, while BepInEx adds every such component to one
            // shared object of its own.
            var holder = new GameObject(typeof(T).FullName) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            return holder.AddComponent<T>();
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    /// <summary>The loader's collection helpers; the plug-in imports the namespace and calls none.</summary>
    public static class CollectionExtensions { }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// This writes straight to the console; BepInEx instead routes each message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Setting Value here saves nothing and raises no event, unlike BepInEx, which saves the
        /// file and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// An INI-style file of "[section]" headers and "key = value" lines; every bound entry is
    /// written back with its description and default so that a user can edit it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<(string Section, string Key, string Description, string Default, Func<string> Value)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('#') || line.Length == 0) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else if (line.IndexOf('=') is var at and > 0) read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            // Only bool, float and enum values are read from the file here; BepInEx converts many
            // more types.
            if (read.TryGetValue((section, key), out var text) && Parse(text, out T parsed)) value = parsed;
            var entry = new ConfigEntry<T>(value);
            bound.RemoveAll(b => b.Section == section && b.Key == key);
            bound.Add((section, key, description, Text(defaultValue), () => Text(entry.Value)));
            Save();
            return entry;
        }

        private static bool Parse<T>(string text, out T value)
        {
            object result = null;
            if (typeof(T) == typeof(bool) && bool.TryParse(text, out var b)) result = b;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) result = f;
            else if (typeof(T).IsEnum && Enum.TryParse(typeof(T), text, true, out var e) && Enum.IsDefined(typeof(T), e)) result = e;
            value = result is T t ? t : default;
            return result is not null;
        }

        private static string Text<T>(T value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var entry in group)
                    text.Append("\n## ").Append(entry.Description).Append("\n# Default value: ").Append(entry.Default)
                        .Append('\n').Append(entry.Key).Append(" = ").Append(entry.Value()).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
