// Stand-in for the BepInEx 5 mod loader and the Unity part it needs (the host, not served here).
// Only the members the plug-in calls: the plug-in attributes, BaseUnityPlugin with its Logger and
// Config, Paths.ConfigPath, and a real settings file that Bind writes and reads back.
// The game folder is the process's working folder, as when the game runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
}

public static class Paths {
    public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

// In the game a MonoBehaviour that BepInEx creates; Unity then calls its Awake.
public abstract class BaseUnityPlugin {
    protected BaseUnityPlugin() {
        var info = (BepInPlugin) Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
}

namespace BepInEx.Logging {

public class ManualLogSource {
    readonly string name;

    public ManualLogSource(string name) { this.name = name; }

    public void LogInfo(object data) { Log("Info", data); }
    public void LogWarning(object data) { Log("Warning", data); }
    public void LogError(object data) { Log("Error", data); }

    void Log(string level, object data) { Console.WriteLine("[" + level + ": " + name + "] " + data); }
}
}

namespace BepInEx.Configuration {

// The settings file: "[Section]", "## description" and "Key = value" lines.
public class ConfigFile {
    internal class Setting {
        public string Section, Key, Text, Description;
    }

    readonly string path;
    readonly List<Setting> settings = new List<Setting>();

    public ConfigFile(string path) {
        this.path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path)) {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (!line.StartsWith("#") && line.Contains("=")) {
                int eq = line.IndexOf('=');
                settings.Add(new Setting { Section = section, Key = line.Substring(0, eq).Trim(), Text = line.Substring(eq + 1).Trim() });
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        Setting s = settings.FirstOrDefault(x => x.Section == section && x.Key == key);
        if (s == null) settings.Add(s = new Setting { Section = section, Key = key, Text = Show(defaultValue) });
        s.Description = description;
        var value = (T) Convert.ChangeType(s.Text, typeof(T), CultureInfo.InvariantCulture);
        Save();
        return new ConfigEntry<T>(this, s, value);
    }

    internal static string Show(object value) {
        return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    internal void Save() {
        var text = new StringBuilder();
        foreach (string section in settings.Select(x => x.Section).Distinct()) {
            text.Append("[" + section + "]\n\n");
            foreach (Setting s in settings.Where(x => x.Section == section)) {
                if (s.Description != null) text.Append("## " + s.Description + "\n");
                text.Append(s.Key + " = " + s.Text + "\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text.ToString());
    }
}

public class ConfigEntry<T> {
    readonly ConfigFile file;
    readonly ConfigFile.Setting setting;
    T value;

    internal ConfigEntry(ConfigFile file, ConfigFile.Setting setting, T value) {
        this.file = file;
        this.setting = setting;
        this.value = value;
    }

    // Setting the value writes the settings file again, so it lasts to the next start.
    public T Value {
        get { return value; }
        set {
            this.value = value;
            setting.Text = ConfigFile.Show(value);
            file.Save();
        }
    }
}
}
