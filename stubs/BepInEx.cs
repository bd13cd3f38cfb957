// Stand-in for BepInEx, the plugin loader: the plugin attributes and base class, a chainloader that loads plugin
// types, settings files (ConfigFile) and logging to the console and to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        /// <summary>
        /// Both arguments are discarded here, whereas BepInEx keeps the dependency's GUID and
        /// flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Bootstrap.Chainloader.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>BepInEx/config under the game folder, the current folder when the chainloader starts.</summary>
        internal static string ConfigPath { get; private set; }

        /// <summary>Sets up the game folder and the log listeners once a run, as BepInEx does before it loads plugins.</summary>
        public static void Initialize()
        {
            if (ConfigPath != null) return;
            string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(ConfigPath);
            Logging.Logger.Listeners.Add(new ConsoleLogListener());
            Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(root, "LogOutput.log")));
        }

        /// <summary>Loads a plugin type: creates it with its Logger and Config, calls Awake and enters it in PluginInfos.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            Initialize();
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
            Engine.Call(plugin, "Awake");
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToList()) listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Prints Info and above.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level != LogLevel.Debug) System.Console.WriteLine(eventArgs);
        }
    }

    /// <summary>Writes every line to the log file, which it starts empty.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly string m_path;

        public DiskLogListener(string path)
        {
            m_path = path;
            File.WriteAllText(path, "");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) => File.AppendAllText(m_path, eventArgs + Environment.NewLine);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that the minimum is below the maximum here; BepInEx's constructor throws when
        /// it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Reads a value as the settings file writes it; a value that does not parse is refused.</summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value.Trim(), SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public override Type SettingType => typeof(T);

        /// <summary>A new value is kept in range and saved, as BepInEx saves on every change.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                // The value is set and the file saved even when it is unchanged, and no
                // SettingChanged event is raised, unlike BepInEx, which returns early on an equal
                // value and raises that event on a change.
                m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_fromFile = new Dictionary<string, string>();

        public IEnumerable<ConfigEntryBase> Entries => m_entries;

        public ConfigFile(string path, BepInPlugin owner)
        {
            m_path = path;
            m_owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_fromFile[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file where there is one that reads, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (m_fromFile.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }
            }
            entry.ConfigFile = this;
            m_entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
            foreach (var section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine().AppendLine("## " + e.Description.Description);
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {Write(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {Write(e.BoxedValue)}");
                }
            }
            File.WriteAllText(m_path, sb.ToString());
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(KeyboardShortcut) ? new KeyboardShortcut(Enum.Parse<KeyCode>(text, true))
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        /// <summary>True on the frame the key went down.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
