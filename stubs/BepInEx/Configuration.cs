// Replacement for BepInEx.Configuration: a .cfg file of [Section] and Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly string _path;
    readonly Dictionary<(string Section, string Key), string> _values = [];
    readonly Dictionary<(string Section, string Key), string> _descriptions = [];

    public ConfigFile(string configPath)
    {
        _path = configPath;
        if (!File.Exists(configPath)) return;
        var section = "";
        foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
        {
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    /// <summary>The file's value for the key; a key the file lacks gets the default, written to the file.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (!_values.TryGetValue((section, key), out var text))
        {
            _values[(section, key)] = text = defaultValue is bool b ? (b ? "true" : "false")
                : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            _descriptions[(section, key)] = description;
            Save();
        }
        // A value that fails to parse throws here, where BepInEx logs it and keeps the default.
        return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        using var w = new StreamWriter(_path);
        foreach (var group in _values.GroupBy(kv => kv.Key.Section))
        {
            w.WriteLine($"[{group.Key}]");
            foreach (var kv in group)
            {
                w.WriteLine();
                if (_descriptions.TryGetValue(kv.Key, out var d)) w.WriteLine($"## {d}");
                w.WriteLine($"{kv.Key.Key} = {kv.Value}");
            }
            w.WriteLine();
        }
    }
}

public sealed class ConfigEntry<T>
{
    internal ConfigEntry(T value) => Value = value;
    /// <summary>
    /// Read-only here; in BepInEx, Value also has a setter.
    /// </summary>
    public T Value { get; }
}
