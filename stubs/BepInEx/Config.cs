// Stand-in for BepInEx's configuration: a ConfigFile really read from and saved to its .cfg file, with typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// BepInEx's own ConfigDefinition has a public constructor that throws ArgumentException
        /// when the section or key holds characters a .cfg line cannot keep, such as '=' or a line
        /// break. This stub checks nothing.
        /// </summary>
        internal ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in a Tags property that other
        /// plugins read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text in this stub, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.ToText(min) + " to " + ConfigEntryBase.ToText(max);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        internal ConfigDescription Description { get; }
        internal Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal string GetSerializedValue() => ToText(BoxedValue);

        /// <summary>Sets the value from invariant text (clamped, saved, SettingChanged); bad text is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = FromText(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal object Clamp(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }

        /// <summary>Clamped by the range; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Each change saves here unconditionally, while BepInEx saves on a change only
                // while the file's SaveOnConfigSet is true, which is its default.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Loads a value read from the file: clamped, with no event and no save.</summary>
        internal void Load(string text) => value = (T)Clamp(FromText(text, typeof(T)));
    }

    /// <summary>A .cfg file: [Section] headers and "Key = Value" lines, comments starting with #.</summary>
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");

        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that no entry is bound to (yet), kept and written back.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry for section/key: its value is the file's (clamped) when the file has it, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound))
                return bound as ConfigEntry<T> ?? throw new ArgumentException(definition + " is already bound as " + bound.SettingType);

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphans.TryGetValue(definition, out var text))
            {
                try { entry.Load(text); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
                {
                    Log.LogWarning("Config value of setting \"" + definition + "\" could not be parsed and will be ignored: " + text);
                }
                orphans.Remove(definition);
            }
            entries[definition] = entry;
            order.Add(entry);
            // Every Bind saves the file in this stub, while BepInEx saves on Bind only while
            // SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var bound);
            entry = bound as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Writes every bound entry with its comments, and the unbound values, section by section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }

            var sections = order.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var entry in order.Where(e => e.Definition.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) text.AppendLine("## " + line.Trim());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }

            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
