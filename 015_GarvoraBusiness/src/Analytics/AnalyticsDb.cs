using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;
using Garvora.Core.Config;
using Microsoft.Data.Sqlite;

namespace Garvora.Business.Analytics;

/// <summary>
/// Access to the analytics database snapshots: bucket choice, server sync and
/// reading a downloaded (optionally gzipped) SQLite file.
/// </summary>
public static class AnalyticsDb {
    public const string AwsBucket = "db.analytics-data.example";

    /// <summary>How long a sync request may take before it is given up.</summary>
    public static readonly TimeSpan SyncBudget = TimeSpan.FromSeconds(20);

    /// <summary>The bucket holding the brand's finance data.</summary>
    public static string FinanceBucket(BrandInfo brand) {
        // Only private-circuit brands keep their own bucket; every other circuit shares the common
        // one.
        if (brand.Circuit != BrandCircuit.Yc) return AwsBucket;
        return brand.DataBucket;
    }

    /// <summary>Asks the server to sync; failures and timeouts are ignored unless the
    /// caller cancelled.</summary>
    public static async Task RequestSyncAsync(BusinessEnv env, string path, CancellationToken ct) {
        // The linked source fires on either the caller's token or the budget, so the filter below
        // can tell the two apart: only a caller cancel escapes.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(SyncBudget);
        try {
            await env.ApiAsync(HttpMethod.Post, path, new JsonObject(), budget.Token).ConfigureAwait(false);
        } catch (Exception e) when (!ct.IsCancellationRequested && e is not OutOfMemoryException) {
        }
    }

    /// <summary>Decompresses the bytes when they start with the gzip magic number.</summary>
    public static byte[] GunzipIfNeeded(byte[] raw) {
        // Fewer than two bytes cannot hold the magic number, so short or plain input is returned
        // unchanged.
        if (raw.Length < 2 || raw[0] != 0x1F || raw[1] != 0x8B) return raw;
        using var gzip = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>Writes the snapshot to a temporary file, opens it read-only and runs
    /// <paramref name="read"/>; null when the file is not a usable database. The
    /// temporary files are always removed.</summary>
    public static T? ReadDatabase<T>(string dir, string name, byte[] raw, Func<SqliteConnection, T> read) where T : class {
        Directory.CreateDirectory(dir);
        // A fresh GUID per call keeps concurrent reads of the same snapshot name from sharing a
        // file.
        var file = Path.Combine(dir, $"{name}.{Guid.NewGuid():N}.db");
        var part = file + ".part";
        try {
            // Writing to ".part" first and then moving means the .db path only ever names a
            // complete file.
            File.WriteAllBytes(part, GunzipIfNeeded(raw));
            File.Move(part, file, true);
            var builder = new SqliteConnectionStringBuilder {
                DataSource = file,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var db = new SqliteConnection(builder.ToString());
            db.Open();
            // Opening a non-database file can succeed; the first real query is what fails, so
            // probe before handing the connection to the caller.
            if (!IsDatabase(db)) return null;
            return read(db);
        } catch (SqliteException) {
            return null;
        } finally {
            // Both paths are removed since a failed write or move can leave either one behind.
            TryDelete(part);
            TryDelete(file);
        }
    }

    /// <summary>Removes every file left in the directory.</summary>
    public static void Sweep(string dir) {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
            TryDelete(file);
    }

    static bool IsDatabase(SqliteConnection db) {
        try {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            return true;
        } catch (SqliteException) {
            return false;
        }
    }

    /// <summary>Maps every row of the query; null when the query fails (e.g. a missing table).</summary>
    public static List<T>? QueryOrNull<T>(SqliteConnection db, string sql, Func<SqliteDataReader, T> map) {
        try {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
                rows.Add(map(reader));
            return rows;
        } catch (SqliteException) {
            // A failed query yields null rather than an empty list, so callers can tell "no table"
            // from "no rows".
            return null;
        }
    }

    public static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// The cast truncates values outside the int range; NULL reads as 0.
    /// </summary>
    public static int Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : (int)r.GetInt64(i);

    public static double Num(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);

    static void TryDelete(string path) {
        try {
            if (File.Exists(path)) File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}
