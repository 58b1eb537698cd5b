using System.IO;

using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>The durable log store, always SQLite (<see cref="SqliteLanLogStore"/>).</summary>
/// <remarks>
/// A database that cannot be opened (<see cref="SchemaTooNewException"/>, I/O error, Sqlite exception, missing access) falls back
/// to the memory store and is reported through <see cref="Failure"/>.
/// </remarks>
public sealed class FileLanLogStore : ILanLogStore, IDisposable
{
    /// <summary>
    /// Fixed at construction: once the fallback is chosen, this instance stays in memory and loses
    /// its contents on exit.
    /// </summary>
    private readonly ILanLogStore _backend;
    private readonly string? _openProblem;

    public FileLanLogStore(string path)
    {
        Path = path;
        try
        {
            // Only the listed exception types select the fallback; any other exception from
            // opening escapes the constructor.
            var db = new SqliteLanLogStore(DatabasePath(path));
            _backend = db;
            // A migration problem is reported through Failure but still keeps the database
            // backend.
            _openProblem = MigrateLegacy(path, db);
        }
        catch (Exception ex) when (ex is IOException or SqliteException or SchemaTooNewException
                                       or UnauthorizedAccessException)
        {
            // The message names only the file name, not the full directory path.
            _openProblem = "lan replica open failed (" + System.IO.Path.GetFileName(DatabasePath(path)) + "): " + ex.Message;
            _backend = new MemoryLanLogStore();
        }
    }

    public string Path { get; }

    public static string DatabasePath(string path) => System.IO.Path.ChangeExtension(path, ".sqlite");

    /// <summary>
    /// An open or migration problem takes precedence over whatever the backend reports.
    /// </summary>
    public string? Failure => _openProblem ?? _backend.Failure;

    /// <summary>Transfers a leftover legacy file at <paramref name="path"/> once into the database and files it away as
    /// <c>.migrated</c>; an unparsable file is moved aside as <c>.unreadable</c>.</summary>
    private static string? MigrateLegacy(string path, SqliteLanLogStore db)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        // A read error is not proven brokenness: a file that glitches once must not be set aside as unreadable.
        // The next start tries the migration again.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "lan replica file not readable now, migration postponed: " + ex.Message;
        }

        // Both conditions are needed: valid JSON that is not an array is treated as unreadable
        // too.
        var array = JsonText.Parse(text, out var parsed) as System.Text.Json.Nodes.JsonArray;
        if (array == null || !parsed)
        {
            // Data is evidence: move aside, not overwrite.
            var keep = path + ".unreadable";
            try
            {
                // overwrite replaces an older .unreadable from an earlier run, so only the latest
                // unreadable file is kept.
                File.Move(path, keep, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "lan replica file unreadable and not moved aside: " + ex.Message;
            }
            return "lan replica file unreadable, moved to " + System.IO.Path.GetFileName(keep);
        }

        try
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var changes = new List<LanLogChange>();
            int skipped = 0;
            foreach (var node in array)
            {
                // A single bad element is counted and skipped instead of failing the whole
                // migration.
                if (node is not System.Text.Json.Nodes.JsonObject obj || LanEntry.FromJson(obj) is not { } entry)
                {
                    skipped++;
                    continue;
                }
                // A body already present wins (deduplication within the file and against an already present database).
                if (!ids.Add(entry.OperationId) || db.StateOf(entry.OperationId) != null)
                {
                    continue;
                }
                // Lseq null here, so imported entries are not visible to Since until a Renumber.
                changes.Add(new LanLogChange(entry, true, null));
            }
            // Written before the file is renamed: if Put throws, the file stays in place and the
            // next start repeats the import, with entries already stored skipped by the StateOf
            // check.
            db.Put(changes);
            // A failed rename after a successful Put also leaves the file, and the next start then
            // skips every entry as already present.
            File.Move(path, path + ".migrated", overwrite: true);
            return skipped == 0 ? null : $"lan replica migration skipped {skipped} unreadable entries";
        }
        catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
        {
            // A failure below the import leaves the file untouched; it is picked up again at the next start.
            return "lan replica migration failed: " + ex.Message;
        }
    }

    public int Count() => _backend.Count();

    public int OpenCount() => _backend.OpenCount();

    public (LanEntryState State, string Relay)? StateOf(string op) => _backend.StateOf(op);

    public LanEntry? Get(string op) => _backend.Get(op);

    public long? LseqOf(string op) => _backend.LseqOf(op);

    public IReadOnlyList<(long Ord, LanEntry Entry)> Page(long afterOrd, int limit, string? exceptBridge = null) =>
        _backend.Page(afterOrd, limit, exceptBridge);

    public int MarkBridge(IReadOnlyList<string> ops, string bridgeNode) => _backend.MarkBridge(ops, bridgeNode);

    public IReadOnlyList<(long Ord, LanEntry Entry)> Since(long after, int limit) => _backend.Since(after, limit);

    public IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(
        string origin, long afterCreated, long afterOrd, int limit) =>
        _backend.OpenOthersPage(origin, afterCreated, afterOrd, limit);

    public IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit) =>
        _backend.OpenWindow(origin, sinceMs, limit);

    public IReadOnlyList<string> Ids(string origin, LanEntryState state) => _backend.Ids(origin, state);

    public void Put(IReadOnlyList<LanLogChange> changes) => _backend.Put(changes);

    public long Renumber() => _backend.Renumber();

    public int PruneSettled(long cutoffMs) => _backend.PruneSettled(cutoffMs);

    public void Clear() => _backend.Clear();

    /// <summary>Closes the connection (see <see cref="IDisposable"/>); without an open database this is a no-op.</summary>
    public void Dispose() => (_backend as IDisposable)?.Dispose();

    /// <summary>Removes the database and all legacy leftovers beside <paramref name="path"/> from the disk. Static, so it can also
    /// be called without an open instance.</summary>
    public static void DeleteFiles(string path)
    {
        var db = DatabasePath(path);
        // The -wal, -shm and -journal files are SQLite companions; deleting only the main database
        // could leave them to be mixed with a new one.
        var candidates = new[] { path, path + ".tmp", path + ".migrated", path + ".unreadable", db, db + "-wal", db + "-shm", db + "-journal" };
        foreach (var candidate in candidates)
        {
            try
            {
                File.Delete(candidate);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file still held open stays.
            }
        }
    }

    /// <summary>Closes the connection (see <see cref="IDisposable"/>) and removes database and legacy leftovers beside
    /// <see cref="Path"/>.</summary>
    public void Delete()
    {
        // Closing first releases the connection's hold on the database files so that the deletes
        // below can succeed.
        Dispose();
        DeleteFiles(Path);
    }
}
