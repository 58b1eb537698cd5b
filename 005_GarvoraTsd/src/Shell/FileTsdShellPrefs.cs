using System;
using System.IO;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;

namespace Garvora.Tsd.Shell;

/// <summary>The terminal's prefs — the saved host and extension, pre-warming the sign-in
/// form after first use. Hand-rolled like <see cref="TsdEventLog"/> rather than routed via
/// <c>Garvora.Core.Settings.UserSettings</c>, whose key namespaces are a closed set and whose
/// consumers are all desktop surfaces. One JSON object under the app's AppData root (POS-01);
/// read-modify-write under a lock — this file holds a handful of scalars, not a queue.</summary>
public sealed class FileTsdShellPrefs : ITsdShellPrefs
{
    private string _path;
    /// <summary>
    /// One lock per instance; two instances on the same path do not serialise against each other.
    /// </summary>
    private readonly object _lock;

    /// <summary>A store at an explicit <paramref name="path"/> — tests, and embedders with
    /// their own layout.</summary>
    public FileTsdShellPrefs(string path)
    {
        _path = path;
        _lock = new object();
    }

    /// <summary>The conventional store: <c>tsd/shell.json</c> under the app's AppData root —
    /// a sibling of the event log's <c>tsd/events</c> (POS-01).</summary>
    public static FileTsdShellPrefs In(AppDataLayout layout)
        => new FileTsdShellPrefs(Path.Combine(layout.Root, "tsd", "shell.json"));

    /// <summary>
    /// Reads the whole file on every call, so edits made outside this instance are picked up, at
    /// the cost of a disk read per Get.
    /// </summary>
    private JsonObject Load()
    {
        try
        {
            if (!File.Exists(_path)) return new JsonObject();
            // A file that parses to no object is treated as empty, just as a missing one.
            return TsdJson.ParseObject(File.ReadAllText(_path)) ?? new JsonObject();
        }
        // Unreadable prefs are NOT worth a crash (POS-08): unreadable is the same as absent,
        // and the next Set rewrites the file from scratch.
        catch (IOException) { return new JsonObject(); }
    }

    /// <summary>The stored value for <paramref name="key"/>, or <c>null</c> when unset.</summary>
    public string Get(string key)
    {
        // The lock keeps a Get from reading the file while a Set from this instance is swapping
        // it.
        lock (_lock) return TsdJson.Str(Load(), key);
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>;
    /// <c>null</c> clears it.</summary>
    public void Set(string key, string value)
    {
        lock (_lock)
        {
            // Read-modify-write inside one lock, so two Sets from this instance cannot drop each
            // other's keys.
            JsonObject doc = Load();
            if (value is null) doc.Remove(key);
            else doc[key] = value;
            try
            {
                // Best-effort write through a temp file and an atomic swap.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // A fixed temp name beside the target keeps the final move on the same volume.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, doc.ToJsonString());
                // Overwrite lets the move replace the old file in one step, so a reader finds
                // either the old or the new content, never a partial write.
                File.Move(tmp, _path, overwrite: true);
            }
            catch (IOException) { /* prefs are not worth a crash (POS-08) */ }
            catch (UnauthorizedAccessException) { /* likewise — e.g. a read-only share */ }
        }
    }
}
