// Stand-in for BepInEx 5, the mod loader (not served by any registry here): the plug-in attributes, the plug-in
// base with its logger, and the config file. Reading and writing the INI text hands on to ini-parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID;
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>The config file lies at BepInEx/config/GUID.cfg under the host's folder, as the loader places it.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public record ConfigDescription(string Description, AcceptableValueBase AcceptableValues = null);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description) { Definition = definition; Description = description; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public ConfigEntry(ConfigDefinition definition, ConfigDescription description, T defaultValue) : base(definition, description) { Value = defaultValue; }

        /// <summary>A value outside the entry's acceptable range is clamped into it.</summary>
        public T Value
        {
            get { return value; }
            // Setting Value here only clamps and stores it. In BepInEx the setter also raises
            // SettingChanged and, with SaveOnConfigSet, saves the file, so a value set in code
            // reaches the disk there but not in this stub.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        public override object BoxedValue { get { return value; } }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly IniData data;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            data = File.Exists(configPath) ? new FileIniDataParser().ReadFile(configPath) : new IniData();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A value already in the file is what the entry holds; one that does not parse keeps the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), configDescription, defaultValue);
            string text = data.Sections.GetSectionData(section)?.Keys[key];
            try { if (text != null) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception error) when (error is FormatException || error is OverflowException) { }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            data.Sections.GetSectionData(key.Section)?.Keys.RemoveKey(key.Key);
            return entries.RemoveAll(entry => entry.Definition == key) > 0;
        }

        /// <summary>Writes every bound entry under its section with its description, keeping the file's other keys.</summary>
        public void Save()
        {
            foreach (ConfigEntryBase entry in entries)
            {
                KeyDataCollection section = data[entry.Definition.Section];
                section[entry.Definition.Key] = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                section.GetKeyData(entry.Definition.Key).Comments = new List<string> { " " + entry.Description.Description };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            new FileIniDataParser().WriteFile(ConfigFilePath, data);
        }
    }
}
