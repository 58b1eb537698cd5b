/*
 * Keeps the whole print queue in one JSON array file. Load parses each element with PrintJob.Parse
 * and treats a missing, unreadable or non-array file as an empty queue; Save writes a sibling .tmp
 * file, then moves it over the target.
 */
using System.Text.Json.Nodes;

namespace Garvora.Print.Queue;

/// <summary>Whole-queue JSON file, write-temp-then-rename so a crash mid-write
/// leaves the previous queue intact rather than a truncated file.</summary>
public sealed class FileJobStore(string path) : IPrintJobStore
{
    public IReadOnlyList<PrintJob> Load()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonArray arr)
                return [];
            // Entries that Parse rejects become null and are dropped, so one bad entry doesn't
            // lose the rest.
            return [.. arr.Select(n => PrintJob.Parse(n as JsonObject)).Where(j => j is not null).Cast<PrintJob>()];
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Save(IReadOnlyList<PrintJob> jobs)
    {
        string tmp = path + ".tmp";
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(tmp, new JsonArray(jobs.Select(j => (JsonNode?)j.ToJson()).ToArray()).ToJsonString());
        File.Move(tmp, path, overwrite: true);
    }
}
