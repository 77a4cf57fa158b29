// Stand-in for BepInEx 5's configuration (BepInEx.dll): a plugin's .cfg file, read when it exists and
// written with every bound setting, so that a user changes a setting by editing the file.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string m_path;
    /// <summary>The values found in the file, by section and key.</summary>
    private readonly Dictionary<(string, string), string> m_read = new();
    private readonly List<(string Section, string Key, string Description, string Value)> m_entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        m_path = configPath;
        if (!File.Exists(configPath))
        {
            if (saveOnInit) Save();
            return;
        }
        string section = "";
        foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
        {
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
            }
            else if (!line.StartsWith("#") && equals > 0)
            {
                m_read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    /// <summary>The value from the file, or the default when the file has none; either way the file is written with it.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        T value = m_read.TryGetValue((section, key), out string text)
            ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)
            : defaultValue;
        string written = value is bool flag ? (flag ? "true" : "false") : string.Format(CultureInfo.InvariantCulture, "{0}", value);
        m_entries.Add((section, key, description, written));
        Save();
        return new ConfigEntry<T>(value);
    }

    private void Save()
    {
        StringBuilder text = new();
        foreach (IGrouping<string, (string Section, string Key, string Description, string Value)> section in m_entries.GroupBy(entry => entry.Section))
        {
            text.Append($"[{section.Key}]\n\n");
            foreach ((_, string key, string description, string value) in section)
            {
                text.Append($"## {description}\n{key} = {value}\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(m_path));
        File.WriteAllText(m_path, text.ToString());
    }
}

public sealed class ConfigEntry<T>
{
    internal ConfigEntry(T value)
    {
        Value = value;
    }

    public T Value { get; }
}
