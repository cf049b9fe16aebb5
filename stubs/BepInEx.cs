// Stand-in for BepInEx, the plug-in loader, which cannot be had here: the plug-in base class with its
// config file (BepInEx/config/<GUID>.cfg beside the running program, as in a game folder) and logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub discards Name and Version, whereas the BepInEx attribute keeps all three
        /// values.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", guid + ".cfg"));
            Logger = Logging.Logger.CreateLogSource(guid);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
        internal string Text => Value is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture) : Value.ToString();
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> entries = new List<(string, string, string, Func<string>)>();

        /// <summary>Reads the values the user wrote in the file: [Section], then Key = Value lines.</summary>
        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("=") && !line.StartsWith("#"))
                        written[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (written.TryGetValue((section, key), out var text))
                try { entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception exception) when (exception is FormatException || exception is ArgumentException) { }
            entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(group =>
                new[] { "[" + group.Key + "]", "" }.Concat(group.SelectMany(e => new[] { "# " + e.Description, e.Key + " = " + e.Text(), "" }))));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + source + "] " + data);
    }

    public static class Logger
    {
        /// <summary>
        /// This stub only creates the source, whereas BepInEx also adds it to Logger.Sources so
        /// that listeners receive its messages.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
