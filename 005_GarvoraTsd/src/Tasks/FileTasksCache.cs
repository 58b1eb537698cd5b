using System.Text.Json.Nodes;
using Garvora.Core.Platform;

namespace Garvora.Tsd.Tasks;

// Disk-backed offline cache for the task list, one file under the
// TSD-owned data root. Temp-file + rename so a crash mid-write cannot
// corrupt the previous good list.
public sealed class FileTasksCache : ITasksCache
{
    private readonly string _path;
    private readonly object _lock = new();

    public FileTasksCache(string path) => _path = path;

    public static FileTasksCache In(AppDataLayout layout) =>
        new(System.IO.Path.Combine(layout.Root, "tsd", "tasks", "tasks.json"));

    private static string Key(string scope, bool mine) =>
        (mine ? "m:" : "a:") + scope;

    private JsonObject Read()
    {
        var raw = System.IO.File.Exists(_path)
            ? System.IO.File.ReadAllText(_path)
            : null;
        // A missing file yields an empty object; a null from ParseObject also falls back to empty,
        // so a file it cannot parse is replaced on the next save.
        return TsdJson.ParseObject(raw) ?? new JsonObject();
    }

    public void Save(string scope, bool mine, string json, long atMs)
    {
        lock (_lock)
        {
            var root = Read();
            // Keep exactly the two lists the UI shows; drop anything
            // stale from older scoping rules.
            var keep = new HashSet<string>(
                [Key(scope, mine), Key(scope, !mine)],
                StringComparer.Ordinal);
            // Example: saving "m:w1" keeps "m:w1" and "a:w1" and removes "m:w2", so switching
            // warehouse drops the old warehouse's lists.
            foreach (var stale in root.Select(p => p.Key).Where(k => !keep.Contains(k)).ToList())
                root.Remove(stale);

            root[Key(scope, mine)] = new JsonObject
            {
                ["json"] = json,
                ["at"] = atMs,
            };

            // GetDirectoryName is non-null here because the path always includes directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            System.IO.File.WriteAllText(tmp, root.ToJsonString());
            // Rename with overwrite replaces the old file in one step; a crash before it leaves
            // only the .tmp file.
            System.IO.File.Move(tmp, _path, overwrite: true);
        }
    }

    public (string Json, long AtMs)? Load(string scope, bool mine)
    {
        lock (_lock)
        {
            var entry = TsdJson.Obj(Read(), Key(scope, mine));
            var json = TsdJson.Str(entry, "json");
            // An entry without a json string counts as a miss; a missing "at" reads as 0.
            return json is null
                ? null
                : (json, TsdJson.Long(entry, "at") ?? 0);
        }
    }
}
