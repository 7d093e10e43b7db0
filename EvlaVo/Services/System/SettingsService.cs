using System.Text.Json;
using System.Text.Json.Nodes;
using EvlaVo.Helpers;
using Serilog;

namespace EvlaVo.Services.System;

/// <summary>
/// The settings file as one JSON object; every change is written through, and Flush also forces
/// the bytes to disk.
/// </summary>
internal sealed class SettingsService : ISettingsAccess
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly JsonObject _values;

    public SettingsService() : this(AppPaths.SettingsFile) { }

    internal SettingsService(string path)
    {
        _path = path;
        try { _values = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new(); }
        catch (Exception ex)
        {
            // A missing file is a first start; a corrupt one is replaced on the next save.
            if (ex is not FileNotFoundException and not DirectoryNotFoundException)
                Log.Warning(ex, "Settings file {Path} unreadable; starting from defaults", path);
            _values = new();
        }
    }

    public bool Contains(string key) { lock (_gate) return _values.ContainsKey(key); }

    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);

    public int GetInt(string key, int defaultValue) => Get(key, defaultValue);

    public void SetString(string key, string value) => Set(key, JsonValue.Create(value));

    public void SetBool(string key, bool value) => Set(key, JsonValue.Create(value));

    public void SetInt(string key, int value) => Set(key, JsonValue.Create(value));

    public bool Remove(string key)
    {
        lock (_gate)
        {
            if (!_values.Remove(key)) return false;
            Save(false);
            return true;
        }
    }

    /// <summary>Writes the current values and waits until they are on disk.</summary>
    public bool Flush() { lock (_gate) return Save(true); }

    private T Get<T>(string key, T defaultValue)
    {
        lock (_gate)
            return _values[key] is JsonValue v && v.TryGetValue(out T? value) ? value : defaultValue;
    }

    private void Set(string key, JsonNode value)
    {
        lock (_gate)
        {
            _values[key] = value;
            Save(false);
        }
    }

    // Written to a side file and moved over, so a crash mid-write never leaves half a file.
    private bool Save(bool durable)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                JsonSerializer.Serialize(fs, _values, new JsonSerializerOptions { WriteIndented = true });
                fs.Flush(durable);
            }
            File.Move(tmp, _path, true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Saving settings to {Path} failed", _path);
            return false;
        }
    }
}
