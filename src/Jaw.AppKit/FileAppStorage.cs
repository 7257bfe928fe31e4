using System.Text;
using System.Text.Json;
using Jaw.NodeApps;

namespace Jaw.AppKit;

/// <summary>An app's storage on this machine: its keys and text values in one JSON file in <c>folder</c>, read when
/// made, held to the manifest's <c>storageBytes</c> (keys and values in UTF-8) and written back by <see cref="SaveIfChanged"/>.</summary>
public sealed class FileAppStorage : IAppStorage
{
    /// <summary>The file in the storage folder.</summary>
    public const string FileName = "storage.json";

    private readonly string _folder;
    private readonly long _maxBytes;
    private readonly Dictionary<string, string> _values;
    private long _bytes;
    private bool _changed;

    public FileAppStorage(string folder, long maxBytes)
    {
        _folder = folder;
        _maxBytes = maxBytes;
        var file = Path.Combine(folder, FileName);
        _values = File.Exists(file)
            ? new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)), StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        _bytes = _values.Sum(v => Size(v.Key, v.Value));
    }

    public string Read(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Keeps a value, or with null forgets the key; a value that would go past the limit throws, and reaches the app as an error.</summary>
    public bool Write(string key, string value)
    {
        var old = _values.TryGetValue(key, out var kept) ? Size(key, kept) : 0;
        if (value is null)
        {
            _changed |= _values.Remove(key);
            _bytes -= old;
            return true;
        }

        var bytes = _bytes - old + Size(key, value);
        if (bytes > _maxBytes)
        {
            throw new InvalidOperationException($"The app's storage is full (\"storageBytes\": {_maxBytes}).");
        }

        _values[key] = value;
        _bytes = bytes;
        _changed = true;
        return true;
    }

    /// <summary>Writes the file if a value changed since it was read.</summary>
    public void SaveIfChanged()
    {
        if (!_changed)
        {
            return;
        }

        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, FileName), JsonSerializer.Serialize(_values));
        _changed = false;
    }

    private static long Size(string key, string value) => Encoding.UTF8.GetByteCount(key) + Encoding.UTF8.GetByteCount(value);
}
