using System.Text.Json;

namespace Garvora.Business.Salon;

/// <summary>The program's <see cref="ISalonLocalCache"/>: the key/value area kept as one JSON file in the
/// application's data folder. A missing or unreadable file reads as empty.</summary>
public sealed class FileSalonLocalCache(string path) : ISalonLocalCache
{
    private readonly object _lock = new();

    public string? Peek(string key)
    {
        lock (_lock) return Load().GetValueOrDefault(key);
    }

    public void Put(string key, string? value)
    {
        lock (_lock)
        {
            var all = Load();
            if (value is null) all.Remove(key); else all[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, string> Load()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }
}
