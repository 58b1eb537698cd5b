using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Pos.Money;
/// <summary>Adapts a decrypted per-location receipts.db SQLite file to <see cref="IReceiptsDb"/>,
/// opened read-only.</summary>
public sealed class SqliteReceiptsDb : IReceiptsDb, IDisposable
{
    private readonly global::Microsoft.Data.Sqlite.SqliteConnection _db;
    private readonly string? _deleteOnDispose;
    /// <summary>Staging-file suffix; the sweep pattern matches it.</summary>
    private const string TempSuffix = ".tmp";
    /// <summary>Serializes sweep, staging and move across callers in this process.</summary>
    private static readonly object StagingLock = new();
    public const string DbBucket = "db.receipts-store.example";
    private SqliteReceiptsDb(global::Microsoft.Data.Sqlite.SqliteConnection db, string? deleteOnDispose = null)
    {
        _db = db;
        _deleteOnDispose = deleteOnDispose;
    }
    public static SqliteReceiptsDb Open(string path) => Open(path, null);
    private static SqliteReceiptsDb Open(string path, string? deleteOnDispose)
    {
        // Read-only: this class never writes to the cache file.
        var cs = new global::Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = global::Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();
        var db = new global::Microsoft.Data.Sqlite.SqliteConnection(cs);
        db.Open();
        return new SqliteReceiptsDb(db, deleteOnDispose);
    }
    /// <summary>Materializes fetched bytes as the location's cache file. Stale staging files are
    /// swept first; the bytes are staged under a unique name and moved over the cache file
    /// (replaced, never truncated). When the move fails (file held or gone), the staged file is
    /// opened instead and deleted on dispose.</summary>
    public static SqliteReceiptsDb? FromBytes(byte[]? bytes, string cacheDir, string locationId)
    {
        if (bytes is null) return null;
        var dir = Path.Combine(cacheDir, "receipts-db");
        Directory.CreateDirectory(dir);        // idempotent
        var path = Path.Combine(dir, locationId + ".db");
        // The sweep, staging write, move and open run under one lock, so a sweep never deletes a
        // staging file that another caller has not yet moved or opened.
        lock (StagingLock)
        {
            SweepTemp(dir, locationId);
            // Unique staging path per caller (12 hex chars of a Guid), so concurrent callers never share
            // a staging file; only the Move lands on the shared cache path.
            var staging = path + "." + Guid.NewGuid().ToString("N")[..12] + TempSuffix;
            File.WriteAllBytes(staging, bytes);
            // Replaces the cache file whole, so a reader never sees a half-written database.
            try { File.Move(staging, path, overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Open(staging, staging); }
            return Open(path);
        }
    }
    /// <summary>Removes stale staging files for this location; files held or already gone are
    /// skipped, and an unreadable directory skips the sweep.</summary>
    private static void SweepTemp(string dir, string locationId)
    {
        try
        {
            // Matches only this location's staging files, never the .db cache file itself.
            foreach (var file in Directory.EnumerateFiles(dir, locationId + ".db." + "*" + TempSuffix))
            {
                try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* held/gone — skip */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* directory unreadable — skip */ }
    }
    /// <summary>Storage key of a location's receipts database.</summary>
    public static string KeyOf(string ownerId, string locationId) =>
        $"users/{ownerId}/receipts/{locationId}/receipts.db";
    /// <summary>All rows (every result cell is object?: string | long | double | null).</summary>
    public IReadOnlyList<IReadOnlyList<object?>> Rows(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();
        var rows = new List<IReadOnlyList<object?>>();
        while (rd.Read())
        {
            var refs = new object?[rd.FieldCount];
            // Types other than long, double or string, such as BLOBs, become null. Callers only
            // see those three types or null.
            for (var i = 0; i < rd.FieldCount; i++) refs[i] = rd.IsDBNull(i) ? null : rd.GetValue(i) switch { long l => l, double d => d, string s => s, _ => (object?)null };
            rows.Add(refs);
        }

        return rows;
    }
    public void Dispose()
    {
        // Closed before the delete so the file handle is already released.
        _db.Dispose();
        if (_deleteOnDispose is not null)
        {
            // A failed delete leaves a file that matches the sweep pattern, so the next FromBytes
            // for this location removes it.
            try { File.Delete(_deleteOnDispose); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* left for the next sweep */ }
        }
    }
}
