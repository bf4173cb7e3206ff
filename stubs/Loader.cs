// Stand-in for the BepInEx mod loader for IL2CPP games: the plug-in base and attribute, the
// config file and the log source, with what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // The path here is relative to the working directory, while BepInEx puts the file
            // under its own config path.
            Config = new ConfigFile(Path.Combine("config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public event EventHandler SettingChanged;

        public T Value
        {
            get => field;
            // This stub never saves the file when the value changes, while BepInEx by default
            // saves the config file after each change.
            set
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return;
                field = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // A .cfg file of [Section] headers and "Key = Value" lines; lines starting with # are comments.
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? [.. File.ReadAllLines(path)] : [];
        }

        // The value in the file, or the default, which is then written to the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub makes a new entry on every call, while BepInEx returns the existing entry
            // for a key already bound.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            int line = _lines.FindIndex(l => l.Trim() == $"[{section}]");
            if (line < 0)
            {
                _lines.AddRange(["", $"[{section}]"]);
                line = _lines.Count - 1;
            }

            for (line++; line < _lines.Count && !_lines[line].TrimStart().StartsWith('['); line++)
            {
                string[] pair = _lines[line].Split('=', 2);
                if (pair.Length == 2 && !pair[0].TrimStart().StartsWith('#') && pair[0].Trim() == key)
                {
                    entry.Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture);
                    return entry;
                }
            }

            _lines.InsertRange(line, [$"## {description}", FormattableString.Invariant($"{key} = {defaultValue}")]);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, _lines);
            return entry;
        }
    }
}
