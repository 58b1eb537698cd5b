using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>
/// Thin typed wrapper over <c>Microsoft.Data.Sqlite</c> with SQLite parameter binding.
/// The busy timeout is applied per connection.
/// </summary>
public static class SqliteDb
{
    /// <summary>Opens a connection with the busy timeout applied.</summary>
    public static SqliteConnection Open(string path, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        // Pooling is off, so every Open creates a fresh connection and the busy timeout below is
        // set on each one.
        var csb = new SqliteConnectionStringBuilder {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 5,
        };
        var db = new SqliteConnection(csb.ToString());
        db.Open();
        // Contention on a locked database waits up to 5000 ms inside SQLite before returning busy,
        // instead of failing at once.
        Exec(db, null, "PRAGMA busy_timeout = 5000");
        return db;
    }

    /// <summary>
    /// Positional binds are named $p0, $p1, … in array order, so the SQL must use those names; a
    /// null bind becomes DBNull so SQLite stores NULL.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params object?[] binds)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        for (int i = 0; i < binds.Length; i++)
            cmd.Parameters.AddWithValue($"$p{i}", binds[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Executes a statement without returning rows.</summary>
    public static int Exec(SqliteConnection db, SqliteTransaction? tx, string sql, params object?[] binds)
    {
        using var cmd = Command(db, tx, sql, binds);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Queries a single long value.</summary>
    public static long Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params object?[] binds)
        => ScalarOrNull(db, tx, sql, binds) ?? 0;

    /// <summary>Queries a single long value, or null when absent.</summary>
    public static long? ScalarOrNull(SqliteConnection db, SqliteTransaction? tx, string sql, params object?[] binds)
    {
        using var cmd = Command(db, tx, sql, binds);
        var value = cmd.ExecuteScalar();
        // SQLite hands integers back as long, but other numeric types are converted with the
        // invariant culture so results do not depend on locale.
        return value is null or DBNull ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Queries all rows as arrays indexed by column ordinal.</summary>
    public static List<object?[]> Rows(SqliteConnection db, SqliteTransaction? tx, string sql, params object?[] binds)
    {
        using var cmd = Command(db, tx, sql, binds);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            // Each row is a fresh array sized to the column count, with SQL NULL mapped to C# null
            // rather than DBNull.
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
