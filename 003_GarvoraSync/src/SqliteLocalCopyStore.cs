/*
 * Keeps local-copy snapshots and their ordered deltas in one SQLite file, keyed by scope, domain
 * and document key. The constructor opens the file. If that fails with a SQLite error or a newer
 * schema, it deletes the database together with its WAL and shared-memory files and opens a fresh
 * one. Each public member runs under one lock around the shared connection, so calls are
 * serialized. Changes that touch both tables (scope deletion, wipe, pruning) run in a transaction,
 * so both tables change together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// SQLite-реализация ILocalCopyStore: всё под одним замком на соединение, один файл под
/// AppDataLayout. Две таблицы: copy_snapshots и copy_deltas. Повреждённый файл или файл
/// с более новой схемой удаляется и создаётся заново.
/// </summary>
public sealed class SqliteLocalCopyStore : ILocalCopyStore, IDisposable
{
    public const long SchemaVersion = 1;
    public const string FileName = "garvora_local_copy.sqlite";
    /// <summary>
    /// The column order here must match the indexes that Snapshot reads, r[0] through r[7].
    /// </summary>
    private const string Columns = "scope, domain, docKey, body, version, seq, fetchedAtMs, needsResnapshot";

    private readonly SqliteConnection _db;
    private readonly object _lock = new();

    public SqliteLocalCopyStore(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        try { _db = OpenDb(path); }
        catch (Exception ex) when (ex is SqliteException or SchemaTooNewException)
        {
            // Recovery is tried once. The main file and its -wal and -shm companions are removed,
            // and IOException is ignored. A second failure from OpenDb reaches the caller.
            foreach (var f in new[] { "", "-wal", "-shm" })
                try { File.Delete(path + f); } catch (IOException) { }
            _db = OpenDb(path);
        }

        FilePath = path;
    }

    /// <summary>Путь к файлу базы под AppDataLayout.</summary>
    public static string PathIn(AppDataLayout layout) => Path.Combine(layout.Root, FileName);

    /// <summary>Открывает базу по стандартному пути.</summary>
    public static SqliteLocalCopyStore Open(AppDataLayout layout) => new(PathIn(layout));

    /// <summary>Путь к файлу базы.</summary>
    public string FilePath { get; }

    /// <summary>Версия схемы в файле.</summary>
    public long UserVersion()
    {
        lock (_lock)
            return SqliteDb.Scalar(_db, null, "PRAGMA user_version");
    }

    public void Dispose()
    {
        lock (_lock) _db.Dispose();
    }

    private static SqliteConnection OpenDb(string path)
    {
        var db = SqliteDb.Open(path);
        try
        {
            SqliteDb.Exec(db, null, "PRAGMA journal_mode=WAL");
            SqliteDb.Exec(db, null, "PRAGMA synchronous=NORMAL");
            var version = SqliteDb.Scalar(db, null, "PRAGMA user_version");
            // A version above SchemaVersion throws SchemaTooNewException, which the constructor
            // handles by rebuilding the file.
            if (version > SchemaVersion) throw new SchemaTooNewException(version, SchemaVersion);
            // Version 0 means a new file. Both tables and the fetchedAtMs index are created, and
            // user_version is set to 1, all in one transaction. If this stops partway, the version
            // stays 0 and the setup runs again; IF NOT EXISTS makes a rerun harmless.
            if (version == 0)
            {
                using var tx = db.BeginTransaction();
                SqliteDb.Exec(db, tx, """
CREATE TABLE IF NOT EXISTS copy_snapshots (
  scope TEXT NOT NULL,
  domain TEXT NOT NULL,
  docKey TEXT NOT NULL,
  body TEXT,
  version TEXT,
  seq INTEGER,
  fetchedAtMs INTEGER NOT NULL,
  needsResnapshot INTEGER NOT NULL,
  PRIMARY KEY (scope, domain, docKey)
)
""");
                SqliteDb.Exec(db, tx,
                    "CREATE INDEX IF NOT EXISTS index_copy_snapshots_fetched ON copy_snapshots(scope, domain, fetchedAtMs)");
                SqliteDb.Exec(db, tx, """
CREATE TABLE IF NOT EXISTS copy_deltas (
  scope TEXT NOT NULL,
  domain TEXT NOT NULL,
  docKey TEXT NOT NULL,
  seq INTEGER NOT NULL,
  entityId TEXT NOT NULL,
  patchJson TEXT,
  entityVersion TEXT,
  deleted INTEGER NOT NULL,
  PRIMARY KEY (scope, domain, docKey, seq)
)
""");
                SqliteDb.Exec(db, tx, $"PRAGMA user_version = {SchemaVersion}");
                tx.Commit();
            }
            else
            {
                // For an existing file, counting both tables makes a missing or unreadable table
                // fail here with a SqliteException. That sends the constructor into its
                // delete-and-recreate path.
                SqliteDb.Scalar(db, null, "SELECT COUNT(*) FROM copy_snapshots");
                SqliteDb.Scalar(db, null, "SELECT COUNT(*) FROM copy_deltas");
            }

            return db;
        }
        catch
        {
            // Disposes the connection before rethrowing, so a failed open leaves no connection
            // behind.
            db.Dispose();
            throw;
        }
    }

    private static CopySnapshot Snapshot(object[] r)
    {
        // If CopyDomainWire does not recognise the domain string, the row reads as null, so Get
        // reports it as absent. A null scope or docKey becomes an empty string, seq stays
        // nullable, and needsResnapshot is true for any non-zero value.
        if (CopyDomainWire.FromWire(r[1] as string) is not { } domain) return null;
        return new CopySnapshot(
            (string)r[0] ?? "",
            domain,
            (string)r[2] ?? "",
            (string)r[3],
            (string)r[4],
            r[5] is null ? null : Convert.ToInt64(r[5], CultureInfo.InvariantCulture),
            Convert.ToInt64(r[6], CultureInfo.InvariantCulture),
            Convert.ToInt64(r[7], CultureInfo.InvariantCulture) != 0);
    }

    public CopySnapshot Get(string scope, CopyDomain domain, string docKey)
    {
        lock (_lock)
        {
            var rows = SqliteDb.Rows(_db, null,
                "SELECT " + Columns + " FROM copy_snapshots WHERE scope = $p0 AND domain = $p1 AND docKey = $p2",
                scope, CopyDomainWire.Wire(domain), docKey);
            // The primary key on (scope, domain, docKey) means at most one row can match.
            return rows.Count == 0 ? null : Snapshot(rows[0]);
        }
    }

    public void Put(CopySnapshot s)
    {
        // INSERT OR REPLACE on that key overwrites the whole earlier row for the same document.
        lock (_lock)
            SqliteDb.Exec(_db, null, """
INSERT OR REPLACE INTO copy_snapshots (scope, domain, docKey, body, version, seq, fetchedAtMs, needsResnapshot)
VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)
""",
                s.Scope, CopyDomainWire.Wire(s.Domain), s.DocKey, s.Body, s.Version,
                s.Seq, s.FetchedAtMs, s.NeedsResnapshot ? 1 : 0);
    }

    public IReadOnlyList<CopyDelta> Deltas(string scope, CopyDomain domain, string docKey)
    {
        // Deltas come back in ascending seq order. The patchJson text is turned back into an
        // object by CopyJson.Object.
        lock (_lock)
            return SqliteDb.Rows(_db, null, """
SELECT entityId, patchJson, entityVersion, seq, deleted FROM copy_deltas
WHERE scope = $p0 AND domain = $p1 AND docKey = $p2 ORDER BY seq
""", scope, CopyDomainWire.Wire(domain), docKey)
                .Select(r => new CopyDelta(
                    (string)r[0] ?? "",
                    CopyJson.Object(r[1] as string),
                    (string)r[2],
                    Convert.ToInt64(r[3], CultureInfo.InvariantCulture),
                    Convert.ToInt64(r[4], CultureInfo.InvariantCulture) != 0))
                .ToList();
    }

    public void PutDelta(string scope, CopyDomain domain, string docKey, CopyDelta d)
    {
        // Only deltas that have a Seq are stored, because seq is part of the primary key. A later
        // delta with the same seq replaces the earlier one.
        if (d.Seq is not { } seq)
            throw new ArgumentException("в буфер попадают только упорядоченные дельты", nameof(d));
        lock (_lock)
            SqliteDb.Exec(_db, null, """
INSERT OR REPLACE INTO copy_deltas (scope, domain, docKey, seq, entityId, patchJson, entityVersion, deleted)
VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)
""", scope, CopyDomainWire.Wire(domain), docKey, seq, d.EntityId,
                d.Patch is null ? null : JsonText.Write(d.Patch), d.EntityVersion, d.Deleted ? 1 : 0);
    }

    public void DropDeltas(string scope, CopyDomain domain, string docKey, long? upTo)
    {
        lock (_lock)
        {
            // upTo is inclusive: with stored seq 3, 5 and 8 and upTo 5, only 8 remains. A null
            // upTo removes every delta for the document.
            if (upTo is { } n)
                SqliteDb.Exec(_db, null,
                    "DELETE FROM copy_deltas WHERE scope = $p0 AND domain = $p1 AND docKey = $p2 AND seq <= $p3",
                    scope, CopyDomainWire.Wire(domain), docKey, n);
            else
                SqliteDb.Exec(_db, null,
                    "DELETE FROM copy_deltas WHERE scope = $p0 AND domain = $p1 AND docKey = $p2",
                    scope, CopyDomainWire.Wire(domain), docKey);
        }
    }

    public IReadOnlyList<string> Scopes()
    {
        // UNION merges scopes from both tables without duplicates, so a scope that holds only
        // deltas is still listed.
        lock (_lock)
            return SqliteDb.Rows(_db, null,
                    "SELECT scope FROM copy_snapshots UNION SELECT scope FROM copy_deltas ORDER BY scope")
                .Select(r => (string)r[0] ?? "")
                .ToList();
    }

    public void DeleteScope(string scope)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            SqliteDb.Exec(_db, tx, "DELETE FROM copy_snapshots WHERE scope = $p0", scope);
            SqliteDb.Exec(_db, tx, "DELETE FROM copy_deltas WHERE scope = $p0", scope);
            tx.Commit();
        }
    }

    public void DeleteAll()
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            SqliteDb.Exec(_db, tx, "DELETE FROM copy_snapshots");
            SqliteDb.Exec(_db, tx, "DELETE FROM copy_deltas");
            tx.Commit();
        }
    }

    /// <summary>
    /// Runs three deletes in order in one transaction. First it drops snapshots fetched strictly
    /// before olderThanMs, then it caps each scope-and-domain group. Last it removes deltas that no
    /// longer have a snapshot, including deltas of documents removed by the first two steps.
    /// </summary>
    public void Prune(long olderThanMs, int maxDocsPerDomain)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            SqliteDb.Exec(_db, tx, "DELETE FROM copy_snapshots WHERE fetchedAtMs < $p0", olderThanMs);
            // Ranks snapshots newest first within each scope and domain and deletes every rank
            // above the cap. With a cap of 2 and fetch times 10, 20 and 30, the one at 10 (rank 3)
            // is deleted. A cap of 0 deletes all of them.
            SqliteDb.Exec(_db, tx, """
DELETE FROM copy_snapshots WHERE rowid IN (
  SELECT rowid FROM (
    SELECT rowid, ROW_NUMBER() OVER (PARTITION BY scope, domain ORDER BY fetchedAtMs DESC) AS rn
    FROM copy_snapshots
  ) WHERE rn > $p0
)
""", (long)maxDocsPerDomain);
            SqliteDb.Exec(_db, tx, """
DELETE FROM copy_deltas WHERE NOT EXISTS (
  SELECT 1 FROM copy_snapshots s
  WHERE s.scope = copy_deltas.scope AND s.domain = copy_deltas.domain AND s.docKey = copy_deltas.docKey
)
""");
            tx.Commit();
        }
    }
}
