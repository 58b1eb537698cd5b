using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>
/// The replica in SQLite: one row per entry, the wire envelope as JSON text.
/// </summary>
/// <remarks>
/// <para>WAL + synchronous=NORMAL: a crash loses at most the tail since the
/// last checkpoint.</para>
/// <para>Single writer: every call on the connection is serialized by one lock.</para>
/// </remarks>
public sealed class SqliteLanLogStore : ILanLogStore
{
    /// <summary>The schema this build writes — a newer file is refused with a <see cref="SchemaTooNewException"/>.</summary>
    public const long SchemaVersion = 1;

    /// <summary>The page cache size, in KiB.</summary>
    internal const int CacheKiB = 4096;

    /// <summary>
    /// The order of these names is the order Values returns and Read indexes, and Put binds them as
    /// $p0..$p19; reordering one list without the others binds values to the wrong columns.
    /// </summary>
    const string Fields = "op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body";

    static readonly string[] FieldList = Fields.Split(", ");
    /// <summary>
    /// Reads column i + k of a row as text; a non-text value reads as null, so Read treats it as
    /// unreadable where the field is required.
    /// </summary>
    static string? F(int k, ref object[] r, int i) => r[i + k] as string;
    /// <summary>
    /// Reads column i + k as an integer; SQLite hands INTEGER columns back as long, anything else
    /// reads as null.
    /// </summary>
    static long? GL(int k, ref object[] r, int i) => r[i + k] is long v ? v : null;

    readonly object _lock = new();
    readonly SqliteConnection _db;
    long _unreadable;
    bool _disposed;

    /// <summary>Opens (WAL, balanced durability); creates the schema on a new file.</summary>
    public SqliteLanLogStore(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The connection is owned here, so a failure before the constructor returns must dispose
        // it below or the file stays open.
        _db = SqliteDb.Open(path, SqliteOpenMode.ReadWriteCreate);
        try
        {
            var version = SqliteDb.Scalar(_db, null, "PRAGMA user_version");
            if (version > SchemaVersion) throw new SchemaTooNewException(version, SchemaVersion);
            SqliteDb.Exec(_db, null, "PRAGMA journal_mode=WAL");
            SqliteDb.Exec(_db, null, "PRAGMA synchronous=NORMAL");
            // A negative cache_size is in KiB rather than pages, so this asks for 4096 KiB.
            SqliteDb.Exec(_db, null, $"PRAGMA cache_size = -{CacheKiB}");
            if (version == 0) Create();
        }
        catch
        {
            _db.Dispose();
            throw;
        }

        FilePath = path;
    }

    /// <summary>The replica file this store writes.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Creates the tables, the indexes and the counter triggers in one transaction.
    /// <c>bridge</c> names the node an entry was last pushed out to, and is null
    /// on an entry that was never pushed out.
    /// </summary>
    void Create()
    {
        using var tr = _db.BeginTransaction();
        SqliteDb.Exec(_db, tr, "CREATE TABLE IF NOT EXISTS lan_entries (\n" +
            "  op TEXT PRIMARY KEY NOT NULL,\n" +
            "  ord INTEGER NOT NULL,\n" +
            "  origin TEXT NOT NULL,\n" +
            "  state TEXT NOT NULL,\n" +
            "  created INTEGER NOT NULL,\n" +
            "  lseq INTEGER,\n" +
            "  seq INTEGER NOT NULL,\n" +
            "  type TEXT NOT NULL,\n" +
            "  route TEXT NOT NULL,\n" +
            "  entity TEXT,\n" +
            "  fin INTEGER NOT NULL,\n" +
            "  loc TEXT NOT NULL,\n" +
            "  deps TEXT NOT NULL,\n" +
            "  a_cloud TEXT, a_brand TEXT, a_owner TEXT, a_sub TEXT, a_role TEXT, a_grant TEXT,\n" +
            "  relay TEXT,\n" +
            "  bridge TEXT,\n" +
            "  env TEXT NOT NULL,\n" +
            "  body TEXT NOT NULL\n" +
            ")");
        // ord is unique, so Put must always hand out a fresh number from the 'ord' counter and
        // never reuse one.
        SqliteDb.Exec(_db, tr, "CREATE UNIQUE INDEX IF NOT EXISTS lan_entries_ord ON lan_entries(ord)");
        SqliteDb.Exec(_db, tr, "CREATE INDEX IF NOT EXISTS lan_entries_lseq ON lan_entries(lseq)");
        SqliteDb.Exec(_db, tr, "CREATE INDEX IF NOT EXISTS lan_entries_origin ON lan_entries(state, origin, ord)");
        SqliteDb.Exec(_db, tr, "CREATE INDEX IF NOT EXISTS lan_entries_state_created ON lan_entries(state, created)");
        SqliteDb.Exec(_db, tr, "CREATE TABLE IF NOT EXISTS lan_meta (key TEXT PRIMARY KEY NOT NULL, value INTEGER NOT NULL)");
        // OR IGNORE keeps existing counters when Create runs on a file that already has lan_meta.
        SqliteDb.Exec(_db, tr, "INSERT OR IGNORE INTO lan_meta(key, value) VALUES('count', 0), ('open', 0), ('ord', 0)");
        // The counts are kept by triggers, so Count and OpenCount read a counter
        // instead of aggregating over the table.
        SqliteDb.Exec(_db, tr,
            "CREATE TRIGGER IF NOT EXISTS lan_entries_ins AFTER INSERT ON lan_entries BEGIN\n" +
            "  UPDATE lan_meta SET value = value + 1 WHERE key = 'count';\n" +
            "  UPDATE lan_meta SET value = value + 1 WHERE key = 'open' AND NEW.state = 'open';\n" +
            "END");
        SqliteDb.Exec(_db, tr,
            "CREATE TRIGGER IF NOT EXISTS lan_entries_del AFTER DELETE ON lan_entries BEGIN\n" +
            "  UPDATE lan_meta SET value = value - 1 WHERE key = 'count';\n" +
            "  UPDATE lan_meta SET value = value - 1 WHERE key = 'open' AND OLD.state = 'open';\n" +
            "END");
        // Fires only when an update crosses the open boundary, so open to open or applied to
        // rejected leaves the counter alone.
        SqliteDb.Exec(_db, tr,
            "CREATE TRIGGER IF NOT EXISTS lan_entries_upd AFTER UPDATE OF state ON lan_entries\n" +
            "WHEN (OLD.state = 'open') != (NEW.state = 'open') BEGIN\n" +
            "  UPDATE lan_meta SET value = value + (CASE WHEN NEW.state = 'open' THEN 1 ELSE -1 END) WHERE key = 'open';\n" +
            "END");
        // Set inside the transaction, so a crash before commit leaves version 0 and the next open
        // runs Create again.
        SqliteDb.Exec(_db, tr, $"PRAGMA user_version = {SchemaVersion}");
        tr.Commit();
    }

    /// <summary>How many rows were skipped as unreadable, or null when none were.</summary>
    public string? Failure
    {
        get
        {
            // Read atomically because the count is bumped outside any lock-free guarantee of long
            // on all platforms.
            var n = Interlocked.Read(ref _unreadable);
            return n > 0 ? $"lan replica: {n} unreadable rows skipped" : null;
        }
    }

    T Locked<T>(Func<T> body)
    {
        lock (_lock)
        {
            // Checked under the lock, so a call racing Dispose either runs on an open connection
            // or throws.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return body();
        }
    }

    /// <summary>
    /// The entry's own columns, in <see cref="FieldList"/> order.
    /// </summary>
    static object[] Values(LanEntry e)
    {
        var deps = new JsonArray();
        foreach (var d in e.Deps) deps.Add(d);
        var a = e.Actor;
        return
        [
            e.OperationId, e.Origin, LanEntryStates.Wire(e.State), e.CreatedAtMs, e.Seq,
            e.Type, e.Route, e.Entity, e.Financial ? 1L : 0, e.LocationId, JsonText.Write(deps),
            a?.Cloud, a?.Brand, a?.OwnerId, a?.Sub, a?.RoleId, a?.Grant,
            e.Relay, e.EnvelopeJson, e.PayloadJson
        ];
    }

    /// <summary>
    /// i is the offset of the op column; Numbered passes 1 because its rows lead with ord or lseq.
    /// Any missing required field, unknown state or malformed deps makes the row unreadable (null)
    /// rather than throwing.
    /// </summary>
    static LanEntry? Read(object[] r, int i = 0)
    {
        if (F(0, ref r, i) is not { } op || F(1, ref r, i) is not { } origin
            || LanEntryStates.FromWire(F(2, ref r, i)) is not { } st
            || GL(3, ref r, i) is not { } at
            || GL(4, ref r, i) is not { } sq
            || F(5, ref r, i) is not { } type
            || F(6, ref r, i) is not { } route
            || F(9, ref r, i) is not { } loc
            || F(18, ref r, i) is not { } env
            || F(19, ref r, i) is not { } payload) return null;
        var deps = new List<string>();
        var depsText = F(10, ref r, i);
        // Null or "[]" both mean no dependencies and skip the JSON parse.
        if (depsText is not null && depsText != "[]")
        {
            var node = JsonText.Parse(depsText, out var complete);
            // A truncated or non-array deps value, or any non-string element below, rejects the
            // whole row.
            if (node is not JsonArray deps_array || !complete) return null;
            foreach (var node_ in deps_array)
                if (node_ is JsonValue node_value && node_value.GetValueKind() == System.Text.Json.JsonValueKind.String) deps.Add(node_value.GetValue<string>()); else return null;
        }
        var entry = new LanEntry
        {
            OperationId = op,
            Origin = origin,
            Seq = sq,
            CreatedAtMs = at,
            Type = type,
            Route = route,
            Entity = F(7, ref r, i),
            Financial = GL(8, ref r, i) == 1,
            EnvelopeJson = env,
            PayloadJson = payload,
            Deps = deps,
            Actor = CommandActor.Of(F(11, ref r, i), F(12, ref r, i), F(13, ref r, i), F(14, ref r, i), F(15, ref r, i), F(16, ref r, i)),
            LocationId = loc,
            State = st,
            Relay = F(17, ref r, i)
        };
        return entry;
    }

    List<LanEntry> Entries(string sql, params object[] binds)
    {
        var rows = SqliteDb.Rows(_db, null, sql, binds);
        var entries = new List<LanEntry>(rows.Count);
        foreach (var row in rows)
        {
            var entry = Read(row);
            // Unreadable rows are skipped and counted, so a page can hold fewer entries than the
            // limit while later rows still exist.
            if (entry is null) Interlocked.Increment(ref _unreadable);
            else entries.Add(entry);
        }
        return entries;
    }

    List<(long Ord, LanEntry Entry)> Numbered(string sql, params object[] binds)
    {
        var rows = SqliteDb.Rows(_db, null, sql, binds);
        var result = new List<(long, LanEntry)>(rows.Count);
        foreach (var row in rows)
        {
            // Column 0 is the paging key; a null lseq in Since also counts the row as unreadable.
            if (row[0] is not long ord || Read(row, 1) is not { } entry)
                Interlocked.Increment(ref _unreadable);
            else
                result.Add((ord, entry));
        }
        return result;
    }

    long Meta(string key) => SqliteDb.Scalar(_db, null,
        "SELECT value FROM lan_meta WHERE key = $p0", key);

    /// <summary>O(1): read from a counter, not an aggregate over the table.</summary>
    public int Count() => Locked(() => (int)Meta("count"));

    /// <summary>The number of open entries, read from a counter.</summary>
    public int OpenCount() => Locked(() => (int)Meta("open"));

    /// <summary>
    /// The state and relay of one entry, or null when it is absent; an unknown
    /// state reads as applied.
    /// </summary>
    public (LanEntryState State, string? Relay)? StateOf(string op) => Locked<(LanEntryState State, string? Relay)?>(() =>
    {
        var rows = SqliteDb.Rows(_db, null, "SELECT state, relay FROM lan_entries WHERE op = $p0", op);
        // A state the reader does not know is reported as applied instead of failing the lookup.
        return rows.Count == 0 ? null
            : (LanEntryStates.FromWire(rows[0][0] as string) ?? LanEntryState.Applied, rows[0][1] as string);
    });

    /// <summary>
    /// The entry with this id, or null when it is absent; an unreadable row
    /// throws a <see cref="LanStoreException"/>.
    /// </summary>
    public LanEntry? Get(string op) => Locked(() =>
    {
        var rows = SqliteDb.Rows(_db, null,
            "SELECT op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM lan_entries WHERE op = $p0", op);
        if (rows.Count == 0) return null;
        // Unlike paging, a single lookup throws on an unreadable row so the caller cannot mistake
        // it for absent.
        if (Read(rows[0]) is { } hydrated) return hydrated;
        Interlocked.Increment(ref _unreadable);
        throw new LanStoreException("lan replica row " + op + " unreadable");
    });

    /// <summary>The entry's local sequence, or null.</summary>
    public long? LseqOf(string op) => Locked(() => SqliteDb.ScalarOrNull(_db, null,
        "SELECT lseq FROM lan_entries WHERE op = $p0", op));

    /// <summary>The next entries after an order, optionally without those already pushed to a bridge.</summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> Page(long afterOrd, int limit, string? exceptBridge = null)
        => Locked(() => exceptBridge is null
            ? Numbered("SELECT ord, op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM lan_entries WHERE ord > $p0 ORDER BY ord LIMIT $p1", afterOrd, (long)limit)
            : Numbered("SELECT ord, op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM lan_entries WHERE ord > $p0 AND (bridge IS NULL OR bridge != $p2) ORDER BY ord LIMIT $p1", afterOrd, (long)limit, exceptBridge));

    /// <summary>Marks entries as pushed to a bridge node; returns how many rows changed.</summary>
    public int MarkBridge(IReadOnlyList<string> ops, string bridgeNode)
    {
        // Returns before taking the lock, so an empty list works even after Dispose.
        if (ops.Count == 0) return 0;
        return Locked(() =>
        {
            var n = 0;
            using (var tr = _db.BeginTransaction())
            {
                // Chunks of 500 keep the bound parameter count, 501 with $p0, under SQLite's
                // variable limit.
                foreach (var c in ops.Chunk(500))
                {
                    var slots = string.Join(", ", c.Select((_, i) => $"$p{i + 1}"));
                    // Rows already marked for this node do not count, so the result is the number
                    // newly marked.
                    n += SqliteDb.Exec(_db, tr,
                        $"UPDATE lan_entries SET bridge = $p0 WHERE op IN ({slots}) AND (bridge IS NULL OR bridge != $p0)",
                        [bridgeNode, ..c]);
                }
                tr.Commit();
            }
            return n;
        });
    }

    /// <summary>The next entries after a local sequence, in sequence order.</summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> Since(long after, int limit) => Locked(() =>
        Numbered("SELECT lseq, op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM lan_entries WHERE lseq > $p0 ORDER BY lseq LIMIT $p1", after, (long)limit));

    /// <summary>Open entries of other origins, paged by creation time and order.</summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(string origin, long afterCreated, long afterOrd, int limit) => Locked(() =>
        Numbered("SELECT ord, op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM lan_entries INDEXED BY lan_entries_state_created" +
                 " WHERE state = 'open' AND origin != $p0 AND (created > $p1 OR (created = $p1 AND ord > $p2)) ORDER BY created, ord LIMIT $p3",
            origin, afterCreated, afterOrd, (long)limit));

    /// <summary>
    /// The newest open entries of other origins since a time, returned in order.
    /// </summary>
    public IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit) => Locked(() =>
        Entries(
            @"SELECT op, origin, state, created, seq, type, route, entity, fin, loc, deps, a_cloud, a_brand, a_owner, a_sub, a_role, a_grant, relay, env, body FROM (SELECT * FROM lan_entries INDEXED BY lan_entries_state_created WHERE state = 'open' AND created >= $p0 AND origin != $p1 ORDER BY created DESC LIMIT $p2) ORDER BY ord", sinceMs, origin, (long)limit));

    /// <summary>
    /// The ids of one origin's entries in a state, in order.
    /// </summary>
    public IReadOnlyList<string> Ids(string origin, LanEntryState state) => Locked(() =>
        SqliteDb.Rows(_db, null, "SELECT op FROM lan_entries WHERE state = $p0 AND origin = $p1 ORDER BY ord",
            LanEntryStates.Wire(state), origin)
            .Select(r => (string)r[0]).ToList());

    /// <summary>Updates or inserts the changed entries in one transaction; a new entry gets the next order.</summary>
    public void Put(IReadOnlyList<LanLogChange> changes)
    {
        if (changes.Count == 0) return;
        Locked(() =>
        {
            using var tr = _db.BeginTransaction();
            // The counter, not MAX(ord), gives the next order, so numbers of pruned entries are
            // never handed out again.
            var ord = SqliteDb.Scalar(_db, tr, "SELECT value FROM lan_meta WHERE key = 'ord'");
            var setSql = string.Join(", ", FieldList.Skip(1).Select((f, i) => $"{f} = $p{i + 1}"));
            var insSql = $"INSERT INTO lan_entries({Fields}, ord, lseq) VALUES({string.Join(", ", Enumerable.Range(0, FieldList.Length + 2).Select(i => $"$p{i}"))})";
            foreach (var change in changes)
            {
                var vals = Values(change.Entry);
                // An update keeps ord, keeps lseq when the change brings none, and clears bridge
                // so the changed entry is pushed out again; zero rows changed means the entry is
                // new.
                if (SqliteDb.Exec(_db, tr, $"UPDATE lan_entries SET {setSql}, lseq = coalesce($p{vals.Length}, lseq), bridge = NULL WHERE op = $p0", [..vals, change.Lseq]) == 0)
                {
                    // Each insert takes the next number, e.g. counter 41 with two new entries
                    // gives ord 42 and 43 and stores 43.
                    ord++;
                    SqliteDb.Exec(_db, tr, insSql, [..vals, ord, change.Lseq]);
                }
            }
            // Written in the same transaction as the inserts, so the counter and the rows commit
            // or roll back together.
            SqliteDb.Exec(_db, tr, "UPDATE lan_meta SET value = $p0 WHERE key = 'ord'", ord);
            tr.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Renumbers the local sequence densely in order; returns the number of entries.
    /// </summary>
    public long Renumber() => Locked(() =>
    {
        using var tr = _db.BeginTransaction();
        // lseq becomes 1..n in ord order, e.g. ords 3, 8, 9 get lseq 1, 2, 3.
        SqliteDb.Exec(_db, tr,
            "UPDATE lan_entries SET lseq = r.rn\n" +
            "FROM (SELECT op AS rop, ROW_NUMBER() OVER (ORDER BY ord) AS rn FROM lan_entries) AS r\n" +
            "WHERE lan_entries.op = r.rop");
        var n = SqliteDb.Scalar(_db, tr, "SELECT COUNT(*) FROM lan_entries");
        tr.Commit();
        return n;
    });

    /// <summary>
    /// Deletes applied and rejected entries created before the cutoff.
    /// </summary>
    public int PruneSettled(long cutoffMs) => Locked(() =>
        SqliteDb.Exec(_db, null, "DELETE FROM lan_entries WHERE state IN ('applied', 'rejected') AND created < $p0", cutoffMs));

    /// <summary>Removes every entry and resets the counters and the unreadable count.</summary>
    public void Clear() => Locked<int>(() =>
    {
        using var tr = _db.BeginTransaction();
        SqliteDb.Exec(_db, tr, "DELETE FROM lan_entries");
        // Resets the 'ord' counter too, so order numbers start again from 1.
        SqliteDb.Exec(_db, tr, "UPDATE lan_meta SET value = 0");
        tr.Commit();
        Interlocked.Exchange(ref _unreadable, 0L);
        return 0;
    });

    /// <summary>The query plan of a statement, one detail line per step.</summary>
    internal IReadOnlyList<string> Explain(string sql, params object[] binds) => Locked(() =>
        SqliteDb.Rows(_db, null, "EXPLAIN QUERY PLAN " + sql, binds).Select(r => r[3] as string ?? "").ToList());

    /// <summary>Closes the connection.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _db.Dispose();
        }
    }
}

/// <summary>
/// A read or write failure of the replica.
/// </summary>
public sealed class LanStoreException(string message, Exception? inner = null) : IOException(message, inner);
