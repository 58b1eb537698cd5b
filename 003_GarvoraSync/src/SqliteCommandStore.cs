/*
 * Keeps a durable SQLite journal of sync commands, hands out a strictly increasing seq from a
 * counter row, records client-to-server id mappings when a command is applied, and serves paged,
 * index-only reads for the scheduler and sweeps. Version 2 of the schema adds triggers that keep
 * two mirror tables in step with every journal insert, update and delete: per-bucket counts and a
 * dependency index. All work on the main connection is serialised by one lock. A timer drives
 * passive WAL checkpoints on a second, lazily opened connection, signalled by a write counter that
 * each committed mutation bumps. The constructor must finish migrating before the timer starts,
 * and Dispose stops the checkpoint side before it closes the main connection.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>
/// The durable command journal and replay cache: one <c>sync_commands</c> row per command with a single status
/// column, the <c>sync_ids</c> replay cache and the <c>sync_meta</c> seq counter. WAL, FULL sync, and every journal
/// mutation in one transaction.
/// </summary>
public sealed class SqliteCommandStore : ICommandStore, ICommandIndex, IDisposable
{
    /// <summary>
    /// Migrate refuses a file whose user_version is above this value and runs upgrade steps until
    /// the file reaches it.
    /// </summary>
    public const long SchemaVersion = 2;
    public const string FileName = "sync.db";
    /// <summary>
    /// Key of the sync_meta row that holds the last seq handed out; InsertWithSeq reads it and
    /// advances it.
    /// </summary>
    internal const string SeqKey = "seq";

    /// <summary><c>PRAGMA wal_autocheckpoint</c> after open: the page-count fallback if a background checkpoint stalls.</summary>
    internal const int FallbackAutoCheckpointPages = 10_000;

    /// <summary>Target passive-checkpoint period: a timer of this same period schedules <see cref="CheckpointNow"/>.</summary>
    internal const int CheckpointPeriodMs = 1000;

    /// <summary>16 MiB page cache.</summary>
    internal const int CacheKiB = 16_384;

    /// <summary>
    /// The order matches the raw indices that Light reads: seq at 0, operationId at 1, through type
    /// at 13 and route at 14.
    /// </summary>
    internal const string LightColumns = "seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route";

    /// <summary>
    /// Guards _db: every member that touches the main connection takes this lock, so only one
    /// caller uses the connection at a time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Guards _checkpointDb and _disposed between timer callbacks and Dispose. It is kept separate
    /// from _lock so a checkpoint never waits on journal work.
    /// </summary>
    private readonly object _checkpointLock = new();
    private readonly SqliteConnection _db;
    private readonly Func<long> _clock;
    private readonly Timer _checkpointTimer;
    /// <summary>
    /// Opened on the first tick that has writes to drain, and closed only by Dispose.
    /// </summary>
    private SqliteConnection? _checkpointDb;
    /// <summary>
    /// Count of writes since the last drain: Wrote raises it, and CheckpointNow swaps it back to
    /// zero.
    /// </summary>
    private long _writes;
    private bool _disposed;

    public SqliteCommandStore(string path, Func<long>? clock = null)
    {
        // For example, "data/sync.db" creates the data directory first. A null or empty directory
        // name, as for a filesystem root, is skipped.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The default clock is wall-clock Unix milliseconds in UTC. It stamps quarantine updates
        // and sync_ids rows.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _db = SqliteDb.Open(path);
        try
        {
            // WAL mode lets the separate checkpoint connection work alongside the main connection.
            // FULL sync makes SQLite sync the WAL on each commit, so a committed journal row
            // survives a power loss.
            SqliteDb.Exec(_db, null, "PRAGMA journal_mode=WAL");
            SqliteDb.Exec(_db, null, "PRAGMA synchronous=FULL");
            // Migration runs before the cache and autocheckpoint settings, which apply only to
            // this connection and do not depend on the schema.
            Migrate();
            // Per-connection settings, applied once the schema is settled.
            SqliteDb.Exec(_db, null, $"PRAGMA cache_size = -{CacheKiB}");
            SqliteDb.Exec(_db, null, $"PRAGMA wal_autocheckpoint = {FallbackAutoCheckpointPages}");
        }
        catch
        {
            // Any failure, including SchemaTooNewException from Migrate, closes the connection
            // before the exception propagates, so no file handle outlives a failed constructor.
            _db.Dispose();
            throw;
        }
        // FilePath is set only after a successful open, because CheckpointNow opens its own
        // connection from it.
        FilePath = path;
        // The timer is created last, with its first tick one period away, so a callback never runs
        // against a store that is still being built.
        _checkpointTimer = new Timer(_ => CheckpointNow(), null, CheckpointPeriodMs, CheckpointPeriodMs);
    }

    /// <summary>
    /// Drains the WAL into the main file with a PASSIVE checkpoint on a separate connection, without taking an
    /// exclusive lock. A checkpoint that fails re-arms the write flag for the next period.
    /// </summary>
    internal void CheckpointNow()
    {
        // The counter is reset before the checkpoint runs, so a write that lands during the
        // checkpoint raises it again and is drained on the next tick.
        if (Interlocked.Exchange(ref _writes, 0) == 0) return; // nothing written since the drain: skip the timer I/O
        lock (_checkpointLock)
        {
            // A tick queued before Dispose returns here instead of reopening a connection on a
            // closed store.
            if (_disposed) return;
            try
            {
                // The checkpoint connection needs no _lock, so writers on the main connection are
                // never blocked by a drain.
                _checkpointDb ??= SqliteDb.Open(FilePath);
                // In SQLite, a PASSIVE checkpoint copies as many WAL frames as it can without
                // waiting on readers or writers. What is left over is retried on a later tick or
                // picked up by the autocheckpoint fallback.
                SqliteDb.Rows(_checkpointDb, null, "PRAGMA wal_checkpoint(PASSIVE)");
            }
            catch (Exception)
            {
                Interlocked.Increment(ref _writes); // checkpointing is best-effort: retry next period, never throws
            }
        }
    }

    /// <summary>
    /// Called after each committed mutation so that the next timer tick knows there is WAL content
    /// to drain.
    /// </summary>
    private void Wrote() => Interlocked.Increment(ref _writes);

    public static SqliteCommandStore Open(Garvora.Core.Platform.AppDataLayout layout, Func<long>? clock = null)
        => new(layout.SyncDatabase, clock);

    public string FilePath { get; }

    /// <summary>The schema version stored in the file; equals <see cref="SchemaVersion"/> once opened.</summary>
    public long UserVersion() { lock (_lock) return SqliteDb.Scalar(_db, null, "PRAGMA user_version"); }

    public void Dispose()
    {
        // The checkpoint side is shut down first, under its own lock. A later tick then sees
        // _disposed and never opens a connection after this point.
        lock (_checkpointLock)
        {
            _disposed = true;
            _checkpointTimer.Dispose(); // disposed under the lock so a checkpoint in flight finishes first
            _checkpointDb?.Dispose();
            _checkpointDb = null;
        }
        // The main connection closes under _lock, so a query already running on another thread
        // completes before the handle goes away.
        lock (_lock) _db.Dispose();
    }

    // v2 adds the counts and deps tables, both mirrors of journal rows kept in step by triggers.
    internal static readonly IReadOnlyList<Action<SqliteConnection, SqliteTransaction>> Migrations = new Action<SqliteConnection, SqliteTransaction>[] { MigrateV1ToV2 };

    /// <summary>
    /// Reads user_version and treats 0 as a fresh file: the v1 tables are created in one
    /// transaction and stamped 1. Then each entry of Migrations upgrades one version. For example,
    /// a file at version 1 with SchemaVersion 2 runs the loop once with next = 1. That calls
    /// Migrations[0], which is MigrateV1ToV2, and stamps version 2. Adding a version means
    /// appending one step and raising SchemaVersion.
    /// </summary>
    private void Migrate()
    {
        var v = SqliteDb.Scalar(_db, null, "PRAGMA user_version");
        // A file written by a newer schema is refused rather than read with the older column
        // layout.
        if (v > SchemaVersion) throw new SchemaTooNewException(v, SchemaVersion);
        if (v == 0)
        {
            using var tx0 = _db.BeginTransaction();
            SqliteDb.Exec(_db, tx0, """
                CREATE TABLE IF NOT EXISTS sync_commands (
                  operationId TEXT PRIMARY KEY NOT NULL,
                  seq INTEGER NOT NULL,
                  type TEXT NOT NULL,
                  route TEXT NOT NULL,
                  entity TEXT,
                  financial INTEGER NOT NULL,
                  envelopeJson TEXT NOT NULL,
                  payloadJson TEXT NOT NULL,
                  depsJson TEXT NOT NULL,
                  actorCloud TEXT, actorBrand TEXT, actorOwnerId TEXT, actorSub TEXT, actorRoleId TEXT, actorGrant TEXT,
                  state TEXT NOT NULL,
                  attempts INTEGER NOT NULL,
                  nextAttemptAtMs INTEGER NOT NULL,
                  code TEXT,
                  lastError TEXT,
                  receiptJson TEXT,
                  createdAtMs INTEGER NOT NULL,
                  updatedAtMs INTEGER NOT NULL,
                  quarantine TEXT DEFAULT NULL
                )
                """);
            // The v2 step drops this index and replaces it with index_sync_commands_pass, which
            // also leads with seq.
            SqliteDb.Exec(_db, tx0, "CREATE INDEX IF NOT EXISTS index_sync_commands_seq ON sync_commands(seq)");
            SqliteDb.Exec(_db, tx0, "CREATE INDEX IF NOT EXISTS index_sync_commands_entity ON sync_commands(entity)");
            SqliteDb.Exec(_db, tx0, """
                CREATE TABLE IF NOT EXISTS sync_ids (
                  operationId TEXT NOT NULL, clientId TEXT NOT NULL, serverId TEXT NOT NULL, createdAtMs INTEGER NOT NULL,
                  PRIMARY KEY(operationId, clientId)
                )
                """);
            // A generic key/value table; the seq counter under SeqKey is its only row used here.
            SqliteDb.Exec(_db, tx0, "CREATE TABLE IF NOT EXISTS sync_meta (key TEXT PRIMARY KEY NOT NULL, value INTEGER NOT NULL)");
            SqliteDb.Exec(_db, tx0, "PRAGMA user_version = 1");
            tx0.Commit();
            // The in-memory version follows the stamp so that the loop below starts at the
            // v1-to-v2 step.
            v = 1;
        }
        // Each step stamps its version in its own transaction so a crash resumes exactly where it stopped.
        for (var next = v; next < SchemaVersion; next++)
        {
            using var tx = _db.BeginTransaction();
            // A step is found by its starting version minus one, so the step run from version next
            // lands the file on next + 1.
            Migrations[(int)(next - 1)](_db, tx);
            SqliteDb.Exec(_db, tx, $"PRAGMA user_version = {next + 1}");
            tx.Commit();
        }
    }

    // The v2 gate read from the JSON text without parsing it: the envelope starts with '{"chain":' (9 chars) and
    // ends with ',"v":2}' (7 chars).
    private static string V2Sql(string row)
        => $"(substr({row}envelopeJson, 1, 9) = '{{\"chain\":' AND substr({row}envelopeJson, -7) = ',\"v\":2}}')";

    // One counts bucket per (state, financial, quarantined, isV2, actor) combination.
    private static string BucketWhere(string row)
        => $"state = {row}state AND financial = ({row}financial <> 0) AND quarantined = ({row}quarantine IS NOT NULL) AND isV2 = {V2Sql(row)} "
         + $"AND actorCloud = coalesce({row}actorCloud, '') AND actorBrand = coalesce({row}actorBrand, '') "
         + $"AND actorOwnerId = coalesce({row}actorOwnerId, '') AND actorSub = coalesce({row}actorSub, '')";

    /// <summary>
    /// A missing bucket is created with n = 0 and then incremented; an existing bucket is only
    /// incremented. Financial is normalised to 0 or 1, and NULL actors become '' to match the
    /// coalesced key. For example, a row with a NULL actorSub counts in the bucket whose actorSub
    /// is ''.
    /// </summary>
    private static string BucketAdd(string row)
        => "INSERT OR IGNORE INTO sync_counts(state, financial, quarantined, isV2, actorCloud, actorBrand, actorOwnerId, actorSub, n) "
         + $"VALUES({row}state, ({row}financial <> 0), ({row}quarantine IS NOT NULL), {V2Sql(row)}, coalesce({row}actorCloud, ''), "
         + $"coalesce({row}actorBrand, ''), coalesce({row}actorOwnerId, ''), coalesce({row}actorSub, ''), 0); "
         + "UPDATE sync_counts SET n = n + 1 WHERE " + BucketWhere(row) + ";";

    /// <summary>
    /// After the decrement, every bucket at or below zero is deleted, so sync_counts keeps only
    /// populated buckets.
    /// </summary>
    private static string BucketRemove(string row)
        => "UPDATE sync_counts SET n = n - 1 WHERE " + BucketWhere(row) + "; DELETE FROM sync_counts WHERE n <= 0;";

    // Every element of a valid array of strings; invalid or non-array text, or any non-text element, inserts
    // nothing, as ParseDeps rejects such a cell. Duplicates collapse.
    private static string DepsAdd(string row)
        => "INSERT OR IGNORE INTO sync_deps(depId, operationId) SELECT j.value, "
         + $"{row}operationId FROM json_each(CASE WHEN json_valid({row}depsJson) THEN CASE WHEN json_type({row}depsJson) = 'array' "
         + $"THEN {row}depsJson ELSE '[]' END ELSE '[]' END) AS j "
         + $"WHERE NOT EXISTS (SELECT 1 FROM json_each(CASE WHEN json_valid({row}depsJson) THEN CASE WHEN json_type({row}depsJson) = 'array' "
         + $"THEN {row}depsJson ELSE '[]' END ELSE '[]' END) AS k WHERE k.type <> 'text');";

    // Adds the deps and counts mirrors, the covering indexes and the triggers that keep the mirrors in step.
    private static void MigrateV1ToV2(SqliteConnection db, SqliteTransaction tx)
    {
        // The key is the whole row, so WITHOUT ROWID stores each dependency edge once, in key
        // order. A lookup by depId is a prefix seek, which is how Dependents reads it.
        SqliteDb.Exec(db, tx, "CREATE TABLE sync_deps (depId TEXT NOT NULL, operationId TEXT NOT NULL, PRIMARY KEY(depId, operationId)) WITHOUT ROWID");
        // Serves the triggers' DELETE by operationId, which the (depId, operationId) key cannot
        // seek.
        SqliteDb.Exec(db, tx, "CREATE INDEX index_sync_deps_operationId ON sync_deps(operationId)");
        // Rows that need quarantine are collected during the scan and updated only after the
        // reader is closed, so the table is not changed under an open cursor.
        var bad = new List<(string Id, string Reason)>();
        using (var read = SqliteDb.Command(db, tx, "SELECT operationId, state, depsJson, quarantine FROM sync_commands"))
        using (var reader = read.ExecuteReader())
        using (var insert = SqliteDb.Command(db, tx, "INSERT OR IGNORE INTO sync_deps(depId, operationId) VALUES($p0, $p1)", null, null))
        {
            while (reader.Read())
            {
                // An id that is not stored as text is converted with the invariant culture, so the
                // deps rows use the same string form.
                var id = reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                var state = reader.IsDBNull(1) ? null : reader.GetValue(1) as string;
                var deps = ParseDeps(reader.IsDBNull(2) ? null : reader.GetValue(2) as string);
                // Only rows that are not yet quarantined are flagged. An unknown state takes
                // precedence over unreadable deps: state 'bogus' together with a corrupt deps cell
                // is recorded as "unknown state 'bogus'".
                if ((reader.IsDBNull(3) ? null : reader.GetValue(3) as string) is null && (CommandStates.FromWire(state) is null || deps is null))
                    bad.Add((id, CommandStates.FromWire(state) is null ? $"unknown state '{state ?? "null"}'" : "unreadable deps"));
                // A deps cell that ParseDeps rejects inserts no edges, which matches what DepsAdd
                // does for such a cell.
                foreach (var dep in deps ?? [])
                {
                    insert.Parameters["$p0"].Value = dep;
                    insert.Parameters["$p1"].Value = id;
                    insert.ExecuteNonQuery();
                }
            }
        }
        // This static step uses wall-clock time, because the instance's injected clock is not
        // available here.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var (id, why) in bad)
            SqliteDb.Exec(db, tx, "UPDATE sync_commands SET quarantine = $p0, updatedAtMs = $p1 WHERE operationId = $p2 AND quarantine IS NULL", why, now, id);
        SqliteDb.Exec(db, tx, """
            CREATE TABLE sync_counts (
              state TEXT NOT NULL, financial INTEGER NOT NULL, quarantined INTEGER NOT NULL, isV2 INTEGER NOT NULL,
              actorCloud TEXT NOT NULL, actorBrand TEXT NOT NULL, actorOwnerId TEXT NOT NULL, actorSub TEXT NOT NULL,
              n INTEGER NOT NULL,
              PRIMARY KEY(state, financial, quarantined, isV2, actorCloud, actorBrand, actorOwnerId, actorSub)
            ) WITHOUT ROWID
            """);
        // The counts are built from the journal after the quarantine updates, so those rows land
        // in quarantined buckets. No trigger exists yet, so this rebuild is the only thing that
        // seeds the table.
        SqliteDb.Exec(db, tx, CountsRebuildSql);
        // Replaced by the pass index, which also starts with seq.
        SqliteDb.Exec(db, tx, "DROP INDEX IF EXISTS index_sync_commands_seq");
        // (seq, everything a page returns) lets LIMIT stop the scan at the page size without ever reading a
        // deps/envelope overflow page.
        SqliteDb.Exec(db, tx, "CREATE INDEX index_sync_commands_pass ON sync_commands(seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route)");
        // The next-attempt and age sweep orders, each served by its own index.
        SqliteDb.Exec(db, tx, "CREATE INDEX index_sync_commands_wait ON sync_commands(state, nextAttemptAtMs, seq)");
        // Includes the columns of a light row, so an age page is read from this index alone.
        SqliteDb.Exec(db, tx, "CREATE INDEX index_sync_commands_age ON sync_commands(state, createdAtMs, seq, operationId, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, code, type, route)");
        // A new row adds one to its bucket and inserts its dependency edges. DepsAdd is
        // all-or-nothing: '["a","b"]' inserts two edges, '["a","a"]' inserts one, and '["a",1]',
        // '{}' or text that is not JSON insert none.
        SqliteDb.Exec(db, tx, $"""
            CREATE TRIGGER sync_commands_counts_insert AFTER INSERT ON sync_commands BEGIN
              {BucketAdd("NEW.")}
              {DepsAdd("NEW.")}
            END
            """);
        // A deleted row, including one removed by CompleteApplied, leaves its bucket and drops all
        // of its dependency edges.
        SqliteDb.Exec(db, tx, $"""
            CREATE TRIGGER sync_commands_counts_delete AFTER DELETE ON sync_commands BEGIN
              {BucketRemove("OLD.")}
              DELETE FROM sync_deps WHERE operationId = OLD.operationId;
            END
            """);
        // Fires only when a bucket key input changes. envelopeJson is included because isV2 is
        // derived from it. quarantine is compared only as null or not null, so rewriting a
        // quarantine reason does not move the row between buckets.
        SqliteDb.Exec(db, tx, $"""
            CREATE TRIGGER sync_commands_counts_update AFTER UPDATE ON sync_commands
            WHEN OLD.state IS NOT NEW.state OR (OLD.financial <> 0) IS NOT (NEW.financial <> 0)
              OR (OLD.quarantine IS NULL) <> (NEW.quarantine IS NULL) OR OLD.envelopeJson IS NOT NEW.envelopeJson
              OR OLD.actorCloud IS NOT NEW.actorCloud OR OLD.actorBrand IS NOT NEW.actorBrand
              OR OLD.actorOwnerId IS NOT NEW.actorOwnerId OR OLD.actorSub IS NOT NEW.actorSub
            BEGIN
              {BucketRemove("OLD.")}
              {BucketAdd("NEW.")}
            END
            """);
        // Updates that touch neither depsJson nor operationId skip this trigger.
        SqliteDb.Exec(db, tx, $"""
            CREATE TRIGGER sync_commands_deps_update AFTER UPDATE OF depsJson, operationId ON sync_commands
            WHEN OLD.depsJson IS NOT NEW.depsJson OR OLD.operationId IS NOT NEW.operationId
            BEGIN
              DELETE FROM sync_deps WHERE operationId = OLD.operationId;
              {DepsAdd("NEW.")}
            END
            """);
    }

    /// <summary>
    /// Builds the counts table from the journal itself; the actor columns default to '' so the key never holds a NULL.
    /// </summary>
    internal static readonly string CountsRebuildSql = ("INSERT INTO sync_counts(state, financial, quarantined, isV2, actorCloud, actorBrand, actorOwnerId, actorSub, n) "
        + $"SELECT state, (financial <> 0), (quarantine IS NOT NULL), {V2Sql("")}, "
        + "coalesce(actorCloud, ''), coalesce(actorBrand, ''), coalesce(actorOwnerId, ''), coalesce(actorSub, ''), COUNT(*) "
        + "FROM sync_commands GROUP BY 1, 2, 3, 4, 5, 6, 7, 8");

    /// <summary>
    /// The counter read, the counter write, the build callback and the insert all run under _lock
    /// in one transaction, so seq values are unique and strictly increasing. If build throws, or
    /// the insert fails on a duplicate operationId, the transaction is disposed uncommitted and the
    /// counter does not advance.
    /// </summary>
    public CommandRecord InsertWithSeq(Func<long, CommandRecord> build)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // A missing counter row counts as 0, so the first command gets seq 1.
            var next = (SqliteDb.ScalarOrNull(_db, tx, "SELECT value FROM sync_meta WHERE key = $p0", SeqKey) ?? 0) + 1;
            SqliteDb.Exec(_db, tx, "INSERT OR REPLACE INTO sync_meta(key, value) VALUES($p0, $p1)", SeqKey, next);
            // build runs while the lock and the transaction are held, and receives the seq that
            // will be stored.
            var rec = build(next);
            SqliteDb.Exec(_db, tx, $"INSERT INTO sync_commands({Columns}) VALUES({Placeholders})", Values(rec));
            tx.Commit();
            Wrote(); return rec;
        }
    }

    /// <summary>
    /// Materialize can quarantine the row it reads, so even this lookup may write to the journal.
    /// </summary>
    public CommandRecord? Get(string operationId)
    {
        lock (_lock)
        {
            var rows = Query($"SELECT {Columns} FROM sync_commands WHERE operationId = $p0 LIMIT 1", operationId);
            return rows.Count == 0 ? null : Materialize(rows[0]);
        }
    }

    /// <summary>
    /// Reads full rows, envelopes and payloads included, in seq order.
    /// </summary>
    public IReadOnlyList<CommandRecord> All()
    {
        lock (_lock) return Query($"SELECT {Columns} FROM sync_commands ORDER BY seq ASC").Select(Materialize).ToList();
    }

    /// <summary>
    /// A row that is not quarantined is overwritten in full, including its quarantine column, and
    /// the triggers move its counts bucket and rebuild its edges as needed. An operationId with no
    /// row writes nothing.
    /// </summary>
    public void Update(CommandRecord record)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // A quarantined row keeps its stored shape; only the attempt bookkeeping is written.
            var prior = SqliteDb.Rows(_db, tx, "SELECT quarantine FROM sync_commands WHERE operationId = $p0", record.OperationId);
            // Returning here disposes the uncommitted transaction, so nothing is written and the
            // write counter is not bumped.
            if (prior.Count == 0) return;
            if (prior[0][0] is not null)
                SqliteDb.Exec(_db, tx, "UPDATE sync_commands SET attempts = $p0, lastError = $p1, updatedAtMs = $p2 WHERE operationId = $p3",
                    record.Attempts, (object?)record.LastError, record.UpdatedAtMs, record.OperationId);
            else
                SqliteDb.Exec(_db, tx, $"UPDATE sync_commands SET {Assignments} WHERE operationId = $p{ColumnList.Length}", [.. Values(record), record.OperationId]);
            tx.Commit();
            Wrote();
        }
    }

    /// <summary>
    /// The id mappings and the deletion of the journal row commit together, so the replay cache and
    /// the journal never hold the applied command at the same time. Keys are written in ordinal
    /// order. INSERT OR REPLACE means a repeated call overwrites serverId and createdAtMs for the
    /// same pair.
    /// </summary>
    public void CompleteApplied(string operationId, IReadOnlyDictionary<string, string> ids)
    {
        // The timestamp is read before taking the lock, and every mapping row of this call shares
        // it.
        var now = _clock();
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            foreach (var kv in ids.OrderBy(k => k.Key, StringComparer.Ordinal))
                SqliteDb.Exec(_db, tx, "INSERT OR REPLACE INTO sync_ids(operationId, clientId, serverId, createdAtMs) VALUES($p0, $p1, $p2, $p3)", operationId, kv.Key, kv.Value, now);
            SqliteDb.Exec(_db, tx, "DELETE FROM sync_commands WHERE operationId = $p0", operationId); // journal cleanup, not status
            tx.Commit();
            Wrote();
        }
    }

    public void Delete(string operationId)
    {
        // Runs as a single autocommitted statement; the delete trigger removes the row's bucket
        // count and its dependency edges. An unknown id deletes nothing.
        lock (_lock) { SqliteDb.Exec(_db, null, "DELETE FROM sync_commands WHERE operationId = $p0", operationId); Wrote(); }
    }

    public IReadOnlyDictionary<string, string> ResolvedIds(IReadOnlyCollection<string> operationIds)
    {
        // Returning early avoids building an empty IN () list.
        if (operationIds.Count == 0) return new Dictionary<string, string>();
        lock (_lock)
        {
            var placeholders = string.Join(",", Enumerable.Range(0, operationIds.Count).Select(i => $"$p{i}"));
            // One bind per id, $p0 to $pN-1, all in a single statement.
            var rows = SqliteDb.Rows(_db, null, $"SELECT clientId, serverId FROM sync_ids WHERE operationId IN ({placeholders})", [.. operationIds]);
            var map = new Dictionary<string, string>();
            // Mappings from every requested operation are merged into one map keyed by clientId
            // alone, so two operations that share a clientId keep only one serverId.
            foreach (var r in rows) map[(string?)r[0] ?? ""] = (string?)r[1] ?? "";
            return map;
        }
    }

    /// <summary>
    /// Keyset paging: pass the last seq of the previous page as afterSeq. Because seq starts at 1,
    /// afterSeq = 0 with limit 100 returns the first 100 rows in seq order.
    /// </summary>
    public IReadOnlyList<JournalRow> Page(long afterSeq, int limit)
    {
        lock (_lock)
            return Query($"SELECT seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route "
                       + $"FROM sync_commands INDEXED BY index_sync_commands_pass WHERE seq > $p0 ORDER BY seq LIMIT $p1",
                afterSeq, limit).Select(Light).ToList();
    }

    /// <summary>A full-record page in seq order, walked along the pass index.</summary>
    public IReadOnlyList<CommandRecord> RecordsPage(long afterSeq, int limit)
    {
        // The pass index gives seq order and lets LIMIT stop early. Because full columns are read,
        // each row's table record is still visited, and Materialize may quarantine rows it reads.
        lock (_lock)
            return Query($"SELECT {Columns} FROM sync_commands INDEXED BY index_sync_commands_pass WHERE seq > $p0 ORDER BY seq LIMIT $p1",
                afterSeq, limit).Select(Materialize).ToList();
    }

    public IReadOnlyList<JournalRow> OfEntity(string entity)
    {
        // Uses the v1 entity index; rows come back in seq order.
        lock (_lock)
            return Query($"SELECT seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route "
                       + $"FROM sync_commands INDEXED BY index_sync_commands_entity WHERE entity = $p0 ORDER BY seq", entity)
                .Select(Light).ToList();
    }

    public IReadOnlyList<JournalRow> ByNextAttempt(CommandState state, long afterMs, long afterSeq, int limit)
    {
        // The row-value cursor breaks ties on time by seq. After a page that ended at (5000, 17),
        // the next page starts at (5000, 18) or (5001, any seq). No row is repeated and none is
        // skipped.
        lock (_lock)
            return Query("SELECT seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route "
                       + "FROM sync_commands INDEXED BY index_sync_commands_wait WHERE state = $p0 AND (nextAttemptAtMs, seq) > ($p1, $p2) ORDER BY nextAttemptAtMs, seq LIMIT $p3",
                CommandStates.Wire(state), afterMs, afterSeq, limit).Select(Light).ToList();
    }

    /// <summary>One age-sweep page of <paramref name="state"/>: the (state, createdAtMs) prefix of the age index
    /// with the cursor as a row-value bound, so the sweep never touches a deps/envelope overflow page.</summary>
    public IReadOnlyList<JournalRow> ByAge(CommandState state, long afterMs, long afterSeq, int limit)
    {
        // Same cursor shape as ByNextAttempt, with createdAtMs in place of nextAttemptAtMs.
        lock (_lock)
            return Query("SELECT seq, operationId, state, nextAttemptAtMs, financial, entity, quarantine, actorCloud, actorBrand, actorOwnerId, actorSub, createdAtMs, code, type, route "
                       + "FROM sync_commands INDEXED BY index_sync_commands_age WHERE state = $p0 AND (createdAtMs, seq) > ($p1, $p2) ORDER BY createdAtMs, seq LIMIT $p3",
                CommandStates.Wire(state), afterMs, afterSeq, limit).Select(Light).ToList();
    }

    public IReadOnlyList<string> Dependents(string operationId)
    {
        // Reads the dependency mirror: the operations whose deps list this id. Rows whose deps
        // cell was rejected have no edges here.
        lock (_lock) return Query("SELECT operationId FROM sync_deps WHERE depId = $p0", operationId).Select(r => (string?)r[0] ?? "").ToList();
    }

    public IReadOnlySet<string> Present(IReadOnlyCollection<string> operationIds)
    {
        // Returns the subset of the given ids that still have a journal row. CompleteApplied
        // removes applied commands, so those are absent.
        var found = new HashSet<string>();
        if (operationIds.Count == 0) return found;
        lock (_lock)
            foreach (var batch in operationIds.Chunk(InBatch))
            {
                var placeholders = string.Join(",", Enumerable.Range(0, batch.Length).Select(i => $"$p{i}"));
                foreach (var row in Query($"SELECT operationId FROM sync_commands WHERE operationId IN ({placeholders})", batch))
                    found.Add((string?)row[0] ?? "");
            }
        return found;
    }

    public IReadOnlyList<JournalBucket> Buckets()
    {
        // Buckets are read only from sync_counts, without scanning the journal. The n > 0 filter
        // repeats the invariant that BucketRemove keeps.
        lock (_lock)
            return Query("SELECT state, financial, quarantined, isV2, actorCloud, actorBrand, actorOwnerId, actorSub, n FROM sync_counts WHERE n > 0")
                .Select(r => new JournalBucket(
                    CommandStates.FromWire(r[0] as string),
                    Long(r[1]) != 0,
                    Long(r[2]) != 0,
                    Long(r[3]) != 0,
                    CommandActor.Of(r[4] as string, r[5] as string, r[6] as string, r[7] as string),
                    Long(r[8])))
                .ToList();
    }

    // The covering pass index already holds every column a row build reads: no envelope, no payload, and no deps
    // overflow pages are visited.
    private static JournalRow Light(object?[] raw)
    {
        // An unknown state becomes default, and a quarantine reason is synthesised when none is
        // stored, so callers see such a row as quarantined. Unlike Materialize, this writes
        // nothing back.
        var state = CommandStates.FromWire(raw[2] as string);
        return new JournalRow(
            raw[1] as string ?? "",
            Long(raw[0]),
            raw[13] as string ?? "",
            raw[14] as string ?? "",
            raw[5] as string,
            Long(raw[4]) != 0,
            state ?? default,
            Long(raw[3]),
            raw[12] as string,
            raw[6] as string ?? (state is null ? $"unknown state '{raw[2] as string ?? "null"}'" : null),
            CommandActor.Of(raw[7] as string, raw[8] as string, raw[9] as string, raw[10] as string),
            Long(raw[11]));
    }

    /// <summary>
    /// SQLite integers arrive as long. NULL reads as 0, and any other type is converted with the
    /// invariant culture.
    /// </summary>
    private static long Long(object? o) => o switch { long l => l, null => 0, _ => Convert.ToInt64(o, CultureInfo.InvariantCulture) };

    /// <summary>
    /// Chunk size used by Present.
    /// </summary>
    private const int InBatch = 500;

    /// <summary>
    /// This order defines the $pN position of every column in Placeholders and Assignments, the
    /// order of Values, and the raw indices that Materialize reads (operationId 0, depsJson 8,
    /// state 15, quarantine 23). All four must change together.
    /// </summary>
    private static readonly string[] ColumnList =
    [
        "operationId", "seq", "type", "route", "entity", "financial", "envelopeJson", "payloadJson", "depsJson",
        "actorCloud", "actorBrand", "actorOwnerId", "actorSub", "actorRoleId", "actorGrant",
        "state", "attempts", "nextAttemptAtMs", "code", "lastError", "receiptJson", "createdAtMs", "updatedAtMs", "quarantine",
    ];
    private static readonly string Columns = string.Join(", ", ColumnList);
    private static readonly string Placeholders = string.Join(", ", ColumnList.Select((_, i) => $"$p{i}"));
    private static readonly string Assignments = string.Join(", ", ColumnList.Select((c, i) => $"{c} = $p{i}"));

    /// <summary>
    /// Deps are stored as a JSON array of quoted strings, financial as 0 or 1, and state as its
    /// wire text. A null actor stores NULL in all six actor columns.
    /// </summary>
    private static object?[] Values(CommandRecord r) =>
    [
        r.OperationId, r.Seq, r.Type, r.Route, r.Entity, r.Financial ? 1 : 0, r.EnvelopeJson, r.PayloadJson,
        "[" + string.Join(",", r.Deps.Select(JsonText.Quote)) + "]",
        r.Actor?.Cloud, r.Actor?.Brand, r.Actor?.OwnerId, r.Actor?.Sub, r.Actor?.RoleId, r.Actor?.Grant,
        CommandStates.Wire(r.State), r.Attempts, r.NextAttemptAtMs, r.Code, r.LastError, r.ReceiptJson,
        r.CreatedAtMs, r.UpdatedAtMs, r.Quarantine,
    ];

    /// <summary>
    /// Runs on the main connection with no transaction; every caller already holds _lock.
    /// </summary>
    private List<object?[]> Query(string sql, params object?[] binds) => SqliteDb.Rows(_db, null, sql, binds);

    /// <summary>
    /// Builds a record from a full row, quarantining an unreadable state or an unreadable deps cell instead of
    /// silently making the command ready to run.
    /// </summary>
    private CommandRecord Materialize(object?[] raw)
    {
        var id = raw[0] as string ?? "";
        var stateText = raw[15] as string;
        // A state text that is not recognised yields null. The record then carries default as its
        // State, together with the reason "unknown state '…'", so it is never treated as ready to
        // run.
        var state = CommandStates.FromWire(stateText);
        var deps = ParseDeps(raw[8] as string);
        // An unreadable state is quarantined; its deps are still returned.
        var quarantine = raw[23] as string ?? (state is null
            ? $"unknown state '{stateText ?? "null"}'"
            : deps is null ? "unreadable deps" : null);
        // A record quarantines exactly once; the update trigger moves its counts bucket.
        if (quarantine is not null && raw[23] is null)
            SqliteDb.Exec(_db, null, "UPDATE sync_commands SET quarantine = $p0, updatedAtMs = $p1 WHERE operationId = $p2 AND quarantine IS NULL", quarantine, _clock(), id);
        return new CommandRecord
        {
            OperationId = id,
            Seq = Long(raw[1]),
            Type = raw[2] as string ?? "",
            Route = raw[3] as string ?? "",
            Entity = raw[4] as string,
            Financial = Long(raw[5]) != 0,
            EnvelopeJson = raw[6] as string ?? "",
            PayloadJson = raw[7] as string ?? "",
            Deps = deps ?? [],
            Actor = CommandActor.Of(raw[9] as string, raw[10] as string, raw[11] as string, raw[12] as string, raw[13] as string, raw[14] as string),
            State = state ?? default,
            Attempts = (int)Long(raw[16]),
            NextAttemptAtMs = Long(raw[17]),
            Code = raw[18] as string,
            LastError = raw[19] as string,
            ReceiptJson = raw[20] as string,
            CreatedAtMs = Long(raw[21]),
            UpdatedAtMs = Long(raw[22]),
            Quarantine = quarantine,
        };
    }

    /// <summary>
    /// Reads the deps cell as a JSON array of strings. Unparseable text, a non-array, or any non-string element
    /// returns null so the caller can quarantine instead of silently preflighting a corrupt journal.
    /// </summary>
    private static List<string>? ParseDeps(string? text)
    {
        // Both the parse flag and the array type must hold. '["a","b"]' yields [a, b]; '[]' yields
        // an empty list, which is not null and so is not quarantined; '{}' or null text yields
        // null.
        if (JsonText.Parse(text, out var ok) is not JsonArray arr || !ok) return null;
        var deps = new List<string>(arr.Count);
        foreach (var item in arr)
        {
            // One non-string element rejects the whole cell, so ["a",2] gives null rather than a
            // partial list.
            if (item is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.String) return null;
            deps.Add(value.GetValue<string>());
        }
        return deps;
    }
}
