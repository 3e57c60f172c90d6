// Stand-in for the plug-in loader (BepInEx 6, IL2CPP flavour): plugin base, attribute, log,
// settings file and paths. Called members only.
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder under the current directory, as the loader lays it out.</summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public PluginInfo(BepInPlugin metadata) { Metadata = metadata; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Values run from 0 to 5 here. The loader's LogLevel is a flags enum instead: None, then Fatal
    /// 1, Error 2, Warning 4 and so on up to Debug 32, plus All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line written, for the host to read back.</summary>
        public static readonly List<string> Lines = new();
        public static event Action<string>? LineWritten;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object? data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            LineWritten?.Invoke(line);
        }
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogError(object? data) => Log(LogLevel.Error, data);
        public void LogMessage(object? data) => Log(LogLevel.Message, data);
        public void LogDebug(object? data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation { }

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T DefaultValue { get; }
        T _value;
        /// <summary>
        /// Each set saves the whole file here. The loader's entry also raises SettingChanged, and
        /// it saves only while the file's SaveOnConfigSet is on.
        /// </summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
        { _file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; _value = value; }
        internal string Text => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture)!.Replace("True", "true").Replace("False", "false");
    }

    /// <summary>A settings file in the loader's form: [Section], "## description", Key = value.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly List<(string Section, string Key, string Description, Func<string> Text)> _entries = new();
        readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            // A second Bind of the same section and key makes a new entry here. The loader's file
            // hands back the entry that is already bound.
            _entries.RemoveAll(e => e.Section == section && e.Key == key);
            _entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written here, without the loader's header or its setting type and
        /// default value lines. Values read from the file that no Bind claimed are dropped, where
        /// the loader keeps them.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var e in g) sb.Append("## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Text()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo(meta);
        }

        public abstract void Load();

        /// <summary>Creates the component through its (IntPtr) constructor and hands it to the frame loop.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            var c = (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer())!;
            UnityEngine.Frames.Add(c);
            return c;
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils { }

namespace HarmonyLib
{
    /// <summary>The loader's fork of Harmony has PatchAll(Type); Lib.Harmony patches one class so.</summary>
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
