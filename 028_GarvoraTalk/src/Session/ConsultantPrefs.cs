using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Talk.Session;

/// <summary>
/// The talk Consultant's last-used memory collection: one tiny JsonNode file at
/// <value>talk-consultant.json</value>. Strictly read/write file plumbing: never creates, validates, or
/// repairs collections — an unknown value degrades to the main collection.
/// </summary>
public sealed class ConsultantPrefs
{
    public const string FileName = "talk-consultant.json";

    private readonly Lock _lock = new();
    private string _path;

    public ConsultantPrefs(string path) => _path = path;

    /// <summary>Remembered collection; "main" on any fault or fresh install.</summary>
    public string Collection
    {
        get
        {
            lock (_lock)
            {
                try
                {
                    // A missing file, a non-object root, a non-string value or an empty name all
                    // fall through to "main".
                    if (File.Exists(_path)
                        && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject json
                        && json["collection"] is JsonValue v
                        && v.TryGetValue<string>(out var name)
                        && name.Length > 0)
                        return name;
                    return "main";
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                { return "main"; }
            }
        }
        set
        {
            lock (_lock)
            {
                try
                {
                    // GetFullPath makes sure a bare file name still yields a directory, so the
                    // null-forgiving operator holds.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                    // Writing to a sibling temp file means a reader never sees a half-written
                    // file, only the old or the new one.
                    var tmp = _path + ".tmp";
                    File.WriteAllText(tmp, new JsonObject { ["collection"] = value }.ToJsonString());
                    File.Move(tmp, _path, overwrite: true); // atomic replace
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { /* prefs are best-effort */ }
            }
        }
    }
}
