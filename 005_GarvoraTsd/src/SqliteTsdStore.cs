/*
 * Keeps a device-side SQLite cache with two halves: server snapshot data (metadata, products,
 * barcodes, stock) keyed by scope, and local sessions and scanned lines keyed by identity. Every
 * public method takes the same lock around the one connection, and multi-statement writes run in a
 * transaction so a snapshot page or a purge lands whole or not at all. Opening switches to WAL,
 * creates the schema when user_version is 0 and probes the file. If that fails or the schema is
 * newer than the code, the file and its side files are deleted and opened afresh. Products are
 * stored as JSON text and parsed back on every read.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Sync;
using Microsoft.Data.Sqlite;

namespace Garvora.Tsd;

/// <summary>ТСД-хранилище — ОТДЕЛЬНЫЙ файл <c>tsd/garvora_tsd.db</c> в корне данных приложения.
/// Одно соединение под одним замком; транзакция ВСЕГДА вокруг целой страницы снимка.
/// Поиск по наименованию — <c>LIKE</c> по колонке <i>nameLower</i>.</summary>
public sealed class SqliteTsdStore : ISnapshotStore, ILocalSessions, IDisposable
{
    /// <summary>Текущая версия схемы (PRAGMA user_version).</summary>
    public const long SchemaVersion = 1;

    /// <summary>Имя файла базы.</summary>
    public const string FileName = "garvora_tsd.db";

    /// <summary>
    /// The only connection; every read and write goes through it while holding _lock.
    /// </summary>
    readonly SqliteConnection _db;

    /// <summary>
    /// SessionOf reads columns by position, so this order must stay in step with its indices (for
    /// example, error is index 12 and updatedAtMs is index 13).
    /// </summary>
    const string SessionColumns = "identity, id, warehouseId, kind, status, rev, createdAtMs, createdBySub, mine, openOperationId, linesCount, totalsJson, error, updatedAtMs";

    /// <summary>
    /// LineOf reads these 16 columns by position; reordering here shifts every field it builds.
    /// </summary>
    const string LineColumns = "lineOpId, identity, sessionId, productId, unknownCode, name, qtyDelta, unit, codesJson, bySub, stationId, atMs, state, code, eventsJson, operationId";

    readonly object _lock = new();

    /// <summary>
    /// Opens or creates the database at the given path. A file that cannot be opened, or whose
    /// schema is newer, is discarded and rebuilt empty.
    /// </summary>
    public SqliteTsdStore(string path)
    {
        FilePath = path;
        // GetDirectoryName gives an empty or null result for a bare file name, and then no
        // directory is created.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        try
        {
            // First attempt. Only SQLite errors and a too-new schema trigger the rebuild below;
            // other exceptions propagate.
            _db = OpenDb(path);
        }
        catch (Exception ex) when (ex is SqliteException or SchemaTooNewException)
        {
            // The -wal and -shm companions go too, so a stale write-ahead log is not applied to
            // the new empty file.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                try { File.Delete(path + suffix); }
                catch (IOException) { /* занят вторым процессом — откроем как есть, ниже провалимся в ошибку запроса */ }
            // The second attempt is not guarded; if it fails too, the exception leaves the
            // constructor.
            _db = OpenDb(path);
        }
    }

    /// <summary>Путь к файлу в раскладке: подкаталог <c>tsd</c> корня данных.</summary>
    public static string PathIn(AppDataLayout layout)
        => Path.Combine(layout.Root, "tsd", FileName);

    /// <summary>Открывает хранилище по раскладке приложения.</summary>
    public static SqliteTsdStore Open(AppDataLayout layout) => new(PathIn(layout));

    /// <summary>Физический путь к файлу базы — для отладки/диагностики.</summary>
    public string FilePath { get; }

    /// <inheritdoc/>
    public void Dispose() { lock (_lock) _db.Dispose(); }

    /// <summary>
    /// Prepares a connection and checks the schema version. On any failure it disposes the
    /// connection before rethrowing, so the constructor can delete the file.
    /// </summary>
    static SqliteConnection OpenDb(string path)
    {
        var db = SqliteDb.Open(path);
        try
        {
            SqliteDb.Exec(db, null, "PRAGMA journal_mode=WAL");
            SqliteDb.Exec(db, null, "PRAGMA synchronous=NORMAL");
            // user_version is 0 on a file that has never been stamped, and SchemaVersion once
            // Create has committed.
            var v = SqliteDb.Scalar(db, null, "PRAGMA user_version");
            // Example: a file stamped 2 against SchemaVersion 1 throws here. The constructor then
            // deletes it and reopens an empty file at version 0.
            if (v > SchemaVersion)
                throw new SchemaTooNewException(v, SchemaVersion);
            // Only version 0 builds tables; a file already at SchemaVersion is used as is.
            if (v == 0) Create(db);
            // Fails with a SqliteException when the file is not a database or lacks tsd_meta,
            // which sends the constructor into its rebuild path.
            SqliteDb.Scalar(db, null, "SELECT COUNT(*) FROM tsd_meta"); // проверка файла
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// All DDL and the version stamp commit together. If any statement fails, user_version stays 0
    /// and the next open retries Create.
    /// </summary>
    static void Create(SqliteConnection db)
    {
        using var tx = db.BeginTransaction();
        foreach (var sql in new[]
        {
            "CREATE TABLE IF NOT EXISTS tsd_meta (\n  scope TEXT PRIMARY KEY NOT NULL, rev TEXT NOT NULL, warehouseJson TEXT, settingsJson TEXT NOT NULL,\n  operationsJson TEXT NOT NULL, syncedAtMs INTEGER NOT NULL, generatedAt TEXT, lotsJson TEXT, cellsJson TEXT)",
            "CREATE TABLE IF NOT EXISTS tsd_products (\n  scope TEXT NOT NULL, id TEXT NOT NULL, bucket INTEGER NOT NULL, plu TEXT, name TEXT NOT NULL, nameLower TEXT NOT NULL,\n  json TEXT NOT NULL, PRIMARY KEY (scope, id))",
            "CREATE INDEX IF NOT EXISTS tsd_products_bucket ON tsd_products (scope, bucket)",
            "CREATE INDEX IF NOT EXISTS tsd_products_plu ON tsd_products (scope, plu)",
            "CREATE TABLE IF NOT EXISTS tsd_barcodes (scope TEXT NOT NULL, code TEXT NOT NULL, productId TEXT NOT NULL,\n  PRIMARY KEY (scope, code, productId))",
            "CREATE INDEX IF NOT EXISTS tsd_barcodes_product ON tsd_barcodes (scope, productId)",
            "CREATE TABLE IF NOT EXISTS tsd_stock (scope TEXT NOT NULL, productId TEXT NOT NULL, qty REAL NOT NULL, at TEXT,\n  PRIMARY KEY (scope, productId))",
            // ---- локальные сессии и строки ТСД -------------------------
            "CREATE TABLE IF NOT EXISTS tsd_sessions (\n  identity TEXT NOT NULL, id TEXT NOT NULL, warehouseId TEXT NOT NULL, kind TEXT NOT NULL, status TEXT NOT NULL,\n  rev INTEGER NOT NULL, createdAtMs INTEGER NOT NULL, createdBySub TEXT, mine INTEGER NOT NULL,\n  openOperationId TEXT, linesCount INTEGER, totalsJson TEXT, error TEXT, updatedAtMs INTEGER NOT NULL,\n  PRIMARY KEY (identity, id))",
            "CREATE INDEX IF NOT EXISTS tsd_sessions_wh ON tsd_sessions (identity, warehouseId)",
            "CREATE TABLE IF NOT EXISTS tsd_lines (\n  lineOpId TEXT PRIMARY KEY NOT NULL, identity TEXT NOT NULL, sessionId TEXT NOT NULL, productId TEXT,\n  unknownCode TEXT, name TEXT NOT NULL, qtyDelta REAL NOT NULL, unit TEXT, codesJson TEXT, bySub TEXT NOT NULL,\n  stationId TEXT NOT NULL, atMs INTEGER NOT NULL, state TEXT NOT NULL, code TEXT, eventsJson TEXT,\n  operationId TEXT NOT NULL)",
            "CREATE INDEX IF NOT EXISTS tsd_lines_session ON tsd_lines (identity, sessionId)",
            "CREATE INDEX IF NOT EXISTS tsd_lines_op ON tsd_lines (operationId)",
            "CREATE INDEX IF NOT EXISTS tsd_lines_state ON tsd_lines (state)",
            $"PRAGMA user_version = {SchemaVersion}",
        })
            SqliteDb.Exec(db, tx, sql);
        tx.Commit();
    }

    // ---------- снимок сервера --------------------------------------------------------------

    /// <inheritdoc/>
    public string Rev(string scope)
    {
        // Returns null when the scope has no meta row yet, i.e. no page has been applied for it.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT rev FROM tsd_meta WHERE scope = $p0", scope)
                .Select(r => r[0] as string).FirstOrDefault();
    }

    /// <inheritdoc/>
    public void Apply(string scope, TsdSnapshotPage page, long nowMs)
    {
        // Applies one page inside one transaction. If a statement throws, the transaction is
        // disposed without commit and nothing from the page remains.
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // A partial page may omit lots, cells or warehouse, so the stored values are read
            // first and reused in the meta upsert. A full page gets no such fallback.
            var prev = page.Full ? null :
                SqliteDb.Rows(_db, tx, "SELECT lotsJson, cellsJson, warehouseJson FROM tsd_meta WHERE scope = $p0", scope)
                    .FirstOrDefault();
            // A full page wipes everything for the scope, including meta, before inserting.
            if (page.Full)
                foreach (var t in new[] { "tsd_products", "tsd_barcodes", "tsd_stock", "tsd_meta" })
                    SqliteDb.Exec(_db, tx, "DELETE FROM " + t + " WHERE scope = $p0", scope);
            // Each listed bucket is replaced as a whole. Distinct avoids deleting the same bucket
            // twice.
            foreach (var b in page.BucketList.Distinct())
            {
                // Barcodes are deleted before products because this subquery finds the bucket's
                // barcodes through the product rows.
                SqliteDb.Exec(_db, tx, "DELETE FROM tsd_barcodes WHERE scope = $p0 AND productId IN " +
                    "(SELECT id FROM tsd_products WHERE scope = $p1 AND bucket = $p2)", scope, scope, (long)b);
                SqliteDb.Exec(_db, tx, "DELETE FROM tsd_products WHERE scope = $p0 AND bucket = $p1", scope, (long)b);
            }
            foreach (var p in page.ProductList)
            {
                // Drops the product's old codes so that codes missing from the new card no longer
                // resolve to it.
                SqliteDb.Exec(_db, tx, "DELETE FROM tsd_barcodes WHERE scope = $p0 AND productId = $p1", scope, p.Id);
                // nameLower is filled here with an invariant lower-case copy of the name, for
                // SearchByName.
                SqliteDb.Exec(_db, tx, "INSERT OR REPLACE INTO tsd_products (scope, id, bucket, plu, name, nameLower, json) " +
                    "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)",
                    scope, p.Id, (long)p.Bucket, p.Plu, p.Name, p.Name.ToLowerInvariant(), ProductJson(p));
                foreach (var c in p.Barcodes.Distinct(StringComparer.Ordinal))
                    SqliteDb.Exec(_db, tx, "INSERT OR IGNORE INTO tsd_barcodes (scope, code, productId) VALUES ($p0, $p1, $p2)",
                        scope, c, p.Id);
            }
            // With StockFull, the scope's stock is replaced; otherwise rows are upserted per
            // product and unlisted products keep their previous quantity.
            if (page.StockFull)
                SqliteDb.Exec(_db, tx, "DELETE FROM tsd_stock WHERE scope = $p0", scope);
            foreach (var s in page.StockList)
                SqliteDb.Exec(_db, tx, "INSERT OR REPLACE INTO tsd_stock (scope, productId, qty, at) VALUES ($p0, $p1, $p2, $p3)",
                    scope, s.ProductId, s.Qty, s.At);
            // Rev, settings and operations always come from the page. Warehouse, lots and cells
            // fall back to prev indices 2, 0 and 1 when the page leaves them null. Example: a
            // partial page with LotsJson null keeps the stored lots.
            SqliteDb.Exec(_db, tx, "INSERT OR REPLACE INTO tsd_meta (scope, rev, warehouseJson, settingsJson, operationsJson, syncedAtMs, generatedAt, lotsJson, cellsJson)\n" +
                "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8)",
                scope, page.Rev, page.Warehouse?.ToJson().ToJsonString() ?? prev?[2] as string, page.SettingsJson,
                page.OperationsJson, nowMs, page.GeneratedAt, page.LotsJson ?? prev?[0] as string, page.CellsJson ?? prev?[1] as string);
            tx.Commit();
        }
    }

    /// <inheritdoc/>
    public SnapshotMeta Meta(string scope)
    {
        // Returns null for an unknown scope; a null rev becomes an empty string.
        lock (_lock)
        {
            var r = SqliteDb.Rows(_db, null, "SELECT rev, warehouseJson, settingsJson, operationsJson, syncedAtMs, generatedAt, lotsJson, cellsJson FROM tsd_meta WHERE scope = $p0", scope).FirstOrDefault();
            if (r is null) return null;
            return new SnapshotMeta(scope,
                r[0] as string ?? "",
                TsdWarehouse.Parse(TsdJson.ParseObject(r[1] as string)),
                TsdSettings.FromJson(r[2] as string),
                TsdServerAvailability.ParseMenu(r[3] as string),
                Convert.ToInt64(r[4], CultureInfo.InvariantCulture),
                r[5] as string, r[6] as string, r[7] as string);
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdProduct> ProductsByCodes(string scope, IEnumerable<string> codes)
    {
        // At most 900 distinct codes are looked up, so the 900 code parameters plus the scope stay
        // under SQLite's long-standing 999-parameter default; codes beyond that are ignored.
        var list = codes.Distinct(StringComparer.Ordinal).Take(900).ToList();
        // An empty code list returns an empty result without touching the database or the lock.
        if (list.Count == 0) return Array.Empty<TsdProduct>();
        // Code placeholders start at $p1 because $p0 is the scope. Example: three codes give
        // "$p1,$p2,$p3".
        var holders = string.Join(",", list.Select((_, i) => $"$p{i + 1}"));
        // DISTINCT collapses a product matched by several codes into one row. Cards whose JSON
        // does not parse are dropped by OfType.
        lock (_lock)
            return SqliteDb.Rows(_db, null,
                "SELECT DISTINCT p.json, p.id FROM tsd_barcodes b JOIN tsd_products p ON p.scope = b.scope AND p.id = b.productId " +
                "WHERE b.scope = $p0 AND b.code IN (" + holders + ") ORDER BY p.id", new object?[] { scope }.Concat(list).ToArray())
                .Select(r => ProductOf(r[0] as string)).OfType<TsdProduct>().ToList();
    }

    /// <inheritdoc/>
    public TsdProduct ProductByPlu(string scope, string plu)
    {
        // plu is not unique, so when several products share it the one with the lowest id is
        // returned.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT json FROM tsd_products WHERE scope = $p0 AND plu = $p1 ORDER BY id LIMIT 1", scope, plu)
                .Select(r => ProductOf(r[0] as string)).FirstOrDefault();
    }

    /// <inheritdoc/>
    public TsdProduct Product(string scope, string id)
    {
        // Returns null when the id is absent or its stored JSON does not parse.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT json FROM tsd_products WHERE scope = $p0 AND id = $p1", scope, id)
                .Select(r => ProductOf(r[0] as string)).FirstOrDefault();
    }

    /// <inheritdoc/>
    public double? Stock(string scope, string productId)
    {
        lock (_lock)
        {
            // A missing row yields null, which callers can tell apart from a stored quantity of 0.
            var v = SqliteDb.Rows(_db, null, "SELECT qty FROM tsd_stock WHERE scope = $p0 AND productId = $p1", scope, productId).FirstOrDefault()?[0];
            return v is null ? null : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }

    /// <inheritdoc/>
    public int ProductCount(string scope)
    {
        // The SQL count is narrowed to int by a cast.
        lock (_lock)
            return (int)SqliteDb.Scalar(_db, null, "SELECT COUNT(*) FROM tsd_products WHERE scope = $p0", scope);
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdProduct> Products(string scope)
    {
        // Sorting happens in memory with ordinal comparison by name, then id, not in SQL.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT json FROM tsd_products WHERE scope = $p0", scope)
                .Select(r => ProductOf(r[0] as string)).OfType<TsdProduct>()
                .OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdStockRow> StockRows(string scope)
    {
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT productId, qty, at FROM tsd_stock WHERE scope = $p0 ORDER BY productId", scope)
                .Select(r => new TsdStockRow((string)r[0], Convert.ToDouble(r[1], CultureInfo.InvariantCulture), r[2] as string)).ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdProduct> SearchByName(string scope, string query, int limit = 30)
    {
        // The query is lower-cased the same way as nameLower, so matching does not depend on case
        // even outside ASCII.
        var q = query.Trim().ToLowerInvariant();
        // An empty or whitespace-only query, or a limit of zero or less, returns an empty list.
        if (q.Length == 0 || limit <= 0) return Array.Empty<TsdProduct>();
        // Backslash is escaped first so the escapes added for % and _ are not doubled. Example:
        // "50%_a" becomes "%50\%\_a%", matching those characters literally anywhere in the name.
        var pattern = "%" + q.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal)
                              .Replace("_", "\\_", StringComparison.Ordinal) + "%";
        lock (_lock)
            return SqliteDb.Rows(_db, null,
                "SELECT json FROM tsd_products WHERE scope = $p0 AND nameLower LIKE $p1 ESCAPE '\\' ORDER BY name, id LIMIT $p2",
                scope, pattern, (long)limit)
                .Select(r => ProductOf(r[0] as string)).OfType<TsdProduct>().ToList();
    }

    /// <inheritdoc/>
    public void PurgeExcept(string keepPrefix)
    {
        // Deletes snapshot rows whose scope does not start with keepPrefix. Example: with "ab",
        // scopes "ab" and "abc" stay while "a" and "xab" go. An empty prefix keeps everything, and
        // sessions and lines are untouched.
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            foreach (var t in new[] { "tsd_products", "tsd_barcodes", "tsd_stock", "tsd_meta" })
                SqliteDb.Exec(_db, tx, "DELETE FROM " + t + " WHERE substr(scope, 1, $p0) <> $p1", (long)keepPrefix.Length, keepPrefix);
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns null when the text is null or is not a JSON object; list readers filter these out.
    /// </summary>
    static TsdProduct ProductOf(string? json)
    {
        var o = TsdJson.ParseObject(json);
        return o is null ? null : TsdProduct.Parse(o);
    }

    /// <summary>Полная JSON-копия карточки — сырое тело сервера, если оно пришло; иначе сборка из полей.</summary>
    static string ProductJson(TsdProduct p)
        => string.IsNullOrEmpty(p.Json) ? p.ToJsonObject().ToJsonString() : p.Json;

    /// <summary>
    /// Treats a NULL column as 0.
    /// </summary>
    static long L(object? v) => v is null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);

    /// <summary>Строка <c>tsd_sessions</c> (14 столбцов) → <see cref="TsdLocalSession"/>.</summary>
    static TsdLocalSession SessionOf(object?[] r) => new(
        r[0] as string ?? "", r[1] as string ?? "", r[2] as string ?? "", r[3] as string ?? "",
        r[4] as string ?? "open", L(r[5]), L(r[6]), r[7] as string, L(r[8]) != 0,
        r[9] as string, r[10] is null ? null : (int)L(r[10]), r[11] as string, L(r[13]), r[12] as string);

    /// <summary>Строка <c>tsd_lines</c> → <see cref="TsdLocalLine"/>.</summary>
    static TsdLocalLine LineOf(object?[] r) => new(
        r[0] as string ?? "", r[1] as string ?? "", r[2] as string ?? "", r[3] as string, r[4] as string,
        r[5] as string ?? "", r[6] is null ? 0 : Convert.ToDouble(r[6], CultureInfo.InvariantCulture), r[7] as string,
        StringsOf(r[8] as string), r[9] as string ?? "", r[10] as string ?? "", L(r[11]),
        r[12] as string ?? "pending", r[13] as string, StringsOf(r[14] as string),
        r[15] as string ?? "");

    /// <summary>
    /// Turns a stored JSON array, such as codesJson or eventsJson, into a list of strings.
    /// </summary>
    static IReadOnlyList<string> StringsOf(string? json) => TsdJson.Strings(TsdJson.ParseArray(json));

    /// <summary>
    /// An empty list is stored as NULL instead of "[]".
    /// </summary>
    static string? StringsJson(IReadOnlyList<string> list)
        => list.Count == 0 ? null : new JsonArray(list.Select(s => (JsonNode)s).ToArray()).ToJsonString();

    /// <inheritdoc/>
    public TsdLocalSession Session(string identity, string id)
    {
        // Returns null when the identity has no session with that id.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT " + SessionColumns + " FROM tsd_sessions WHERE identity = $p0 AND id = $p1",
                    identity, id).Select(SessionOf).FirstOrDefault();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdLocalSession> SessionsById(string id)
    {
        // Searches every identity, so the same session id can come back once per identity.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT " + SessionColumns + " FROM tsd_sessions WHERE id = $p0", id).Select(SessionOf).ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdLocalSession> Sessions(string identity, string warehouseId)
    {
        // Newest first; sessions created in the same millisecond are ordered by id, descending.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT " + SessionColumns + " FROM tsd_sessions WHERE identity = $p0 AND warehouseId = $p1 ORDER BY createdAtMs DESC, id DESC",
                    identity, warehouseId).Select(SessionOf).ToList();
    }

    /// <inheritdoc/>
    public void PutSession(TsdLocalSession s)
    {
        // Upserts by (identity, id). Mine is stored as 0 or 1, and a null LinesCount stays NULL.
        lock (_lock)
            SqliteDb.Exec(_db, null,
                "INSERT OR REPLACE INTO tsd_sessions (identity, id, warehouseId, kind, status, rev, createdAtMs, createdBySub, mine, openOperationId, linesCount, totalsJson, error, updatedAtMs) " +
                "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, $p12, $p13)",
                s.Identity, s.Id, s.WarehouseId, s.Kind, s.Status, s.Rev, s.CreatedAtMs, s.CreatedBySub,
                s.Mine ? 1L : 0L, s.OpenOperationId, s.LinesCount is { } n ? (long)n : null, s.TotalsJson, s.Error, s.UpdatedAtMs);
    }

    /// <inheritdoc/>
    public void PutLine(TsdLocalLine l)
    {
        // Upserts by lineOpId alone, so the same lineOpId under another identity or session
        // overwrites the earlier row.
        lock (_lock)
            SqliteDb.Exec(_db, null,
                "INSERT OR REPLACE INTO tsd_lines (lineOpId, identity, sessionId, productId, unknownCode, name, qtyDelta, unit, codesJson, bySub, stationId, atMs, state, code, eventsJson, operationId) " +
                "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, $p12, $p13, $p14, $p15)",
                l.LineOpId, l.Identity, l.SessionId, l.ProductId, l.UnknownCode, l.Name, l.QtyDelta, l.Unit,
                StringsJson(l.Codes), l.BySub, l.StationId, l.AtMs, l.State, l.Code, StringsJson(l.Events), l.OperationId);
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdLocalLine> Lines(string identity, string sessionId)
    {
        // Newest line first, with lineOpId breaking ties on equal timestamps.
        lock (_lock)
            return SqliteDb.Rows(_db, null,
                    "SELECT " + LineColumns + " FROM tsd_lines WHERE identity = $p0 AND sessionId = $p1 ORDER BY atMs DESC, lineOpId DESC",
                    identity, sessionId).Select(LineOf).ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdLocalLine> LinesOf(string operationId)
    {
        // Looks up lines by operationId across all identities and sessions, in no set order.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT " + LineColumns + " FROM tsd_lines WHERE operationId = $p0", operationId).Select(LineOf).ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<TsdLocalLine> PendingLines()
    {
        // Returns pending lines of every identity, not just the current one.
        lock (_lock)
            return SqliteDb.Rows(_db, null, "SELECT " + LineColumns + " FROM tsd_lines WHERE state = $p0", "pending").Select(LineOf).ToList();
    }

    /// <inheritdoc/>
    public void SettleLine(string lineOpId, string state, string code, IReadOnlyList<string> events)
    {
        // An empty events list leaves the stored eventsJson as it was instead of clearing it. An
        // unknown lineOpId changes nothing.
        lock (_lock)
        {
            if (events.Count == 0)
                SqliteDb.Exec(_db, null, "UPDATE tsd_lines SET state = $p0, code = $p1 WHERE lineOpId = $p2", state, code, lineOpId);
            else
                SqliteDb.Exec(_db, null, "UPDATE tsd_lines SET state = $p0, code = $p1, eventsJson = $p2 WHERE lineOpId = $p3",
                    state, code, StringsJson(events), lineOpId);
        }
    }

    /// <inheritdoc/>
    public void Purge(string exceptIdentity)
    {
        // Drops all sessions of other identities. Their lines are removed only when no longer
        // pending, so unsent lines stay available to PendingLines after a switch of identity.
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            SqliteDb.Exec(_db, tx, "DELETE FROM tsd_sessions WHERE identity <> $p0", exceptIdentity);
            SqliteDb.Exec(_db, tx, "DELETE FROM tsd_lines WHERE identity <> $p0 AND state <> $p1", exceptIdentity, "pending");
            tx.Commit();
        }
    }
}
