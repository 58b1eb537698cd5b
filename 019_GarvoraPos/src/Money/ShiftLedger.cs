using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Sync;
using Microsoft.Data.Sqlite;

namespace Garvora.Pos.Money;

/// <summary>
/// The cash register's own record, kept on THIS machine in SQLite: the shifts it opened or
/// counted, and every order's tender data. A shift's ledger and cash report can be rebuilt
/// from it for every order this terminal ever tendered.
/// <para>
/// A write that fails stays unsaved and is retried on the next write; <see cref="Fault"/>
/// says why. Old settled entries are pruned after writes, at most once an hour.
/// </para>
/// <para>
/// SqliteConnection is single-threaded; every public member takes the lock.
/// </para>
/// </summary>
public sealed class ShiftLedger : IDisposable
{
    private const int SchemaVersion = 1;

    private readonly SqliteConnection _db;
    private readonly Func<long> _clock;
    public string Path { get; }

    /// <summary>The last read or write failure, cleared once every write is saved.</summary>
    public string? Fault { get; private set; }

    /// <summary>
    /// Settled shifts, and payments, untouched for this long are deleted: 730 days.
    /// </summary>
    public const long RetainFloorMs = 730L * DayMs;

    /// <summary>
    /// A payment whose shifts are all settled is kept at least this long after its own last
    /// write and theirs.
    /// </summary>
    public const long SettledKeepMs = 2L * DayMs;

    /// <summary>The retention period in use, never below <see cref="RetainFloorMs"/>.</summary>
    public static long RetainMs => Math.Max(RetainFloorMs, RetainFloorMs);

    private static bool IsIo(Exception e) =>
        e is SqliteException or System.Text.Json.JsonException or InvalidDataException or IOException or InvalidOperationException or UnauthorizedAccessException;

    /// <summary>The ledger file in the data directory.</summary>
    public static ShiftLedger CreateDefault(string dataDir, Func<long>? clock = null) =>
        new(System.IO.Path.Combine(dataDir, "pos-shift-ledger.db"), clock);

    public ShiftLedger(string path, Func<long>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Path = path;
        string? dir = System.IO.Path.GetDirectoryName(path);
        // Creates the folder first so SQLite can create the file; a bare file name has no
        // directory to make.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        try
        {
            _db = SqliteDb.Open(path, SqliteOpenMode.ReadWriteCreate);
        }
        catch (Exception ex) when (IsIo(ex))
        {
            throw new ShiftLedgerException("shift ledger: open failed: " + ex.Message, ex);
        }

        try
        {
            SqliteDb.Exec(_db, null, "PRAGMA journal_mode=WAL");
            // FULL syncs on every commit, so a saved payment survives a power cut.
            SqliteDb.Exec(_db, null, "PRAGMA synchronous=FULL");
            Migrate();
        }
        catch (Exception ex)
        {
            // The connection is closed on any failure, so a failed constructor leaves no file
            // handle open.
            _db.Dispose();
            if (IsIo(ex)) throw new ShiftLedgerException("shift ledger: open failed: " + ex.Message, ex);
            throw;
        }
    }

    #region schema

    private void Migrate()
    {
        using var tx = _db.BeginTransaction();
        long v = SqliteDb.Scalar(_db, tx, "PRAGMA user_version");
        // Refuses a database written by a newer schema rather than reading tables it may not
        // understand.
        if (v > SchemaVersion) throw new InvalidOperationException($"shift ledger schema {v} is newer than {SchemaVersion}");
        if (v < SchemaVersion)
        {
            SqliteDb.Exec(_db, tx, """
                CREATE TABLE IF NOT EXISTS ledger_shifts(
                  id TEXT NOT NULL PRIMARY KEY, open_op TEXT NOT NULL, server_id TEXT NOT NULL, location_id TEXT NOT NULL,
                  status TEXT NOT NULL, pending INTEGER NOT NULL, updated_at INTEGER NOT NULL, body TEXT NOT NULL)
                """);
            SqliteDb.Exec(_db, tx, "CREATE INDEX IF NOT EXISTS ledger_shifts_op ON ledger_shifts(open_op)");
            SqliteDb.Exec(_db, tx, "CREATE INDEX IF NOT EXISTS ledger_shifts_server ON ledger_shifts(server_id)");
            SqliteDb.Exec(_db, tx, "CREATE INDEX IF NOT EXISTS ledger_shifts_loc ON ledger_shifts(location_id, status)");
            SqliteDb.Exec(_db, tx, """
                CREATE TABLE IF NOT EXISTS ledger_payments(
                  order_id TEXT NOT NULL PRIMARY KEY, at_ms INTEGER NOT NULL, status TEXT NOT NULL, pos_payment TEXT NOT NULL)
                """);
            SqliteDb.Exec(_db, tx, """
                CREATE TABLE IF NOT EXISTS ledger_payment_refs(ref TEXT NOT NULL, order_id TEXT NOT NULL, PRIMARY KEY(ref, order_id)) WITHOUT ROWID
                """);
            SqliteDb.Exec(_db, tx, "CREATE INDEX IF NOT EXISTS ledger_payment_refs_order ON ledger_payment_refs(order_id)");
            // Bumped inside the same transaction as the tables, so a failed migration leaves
            // version 0 and is retried.
            SqliteDb.Exec(_db, tx, $"PRAGMA user_version = {SchemaVersion}");
        }
        tx.Commit();
    }

    #endregion

    #region writes

    private long _lastPruneAtMs = long.MinValue;
    internal const long PruneThrottleMs = 60L * 60L * 1000L;

    /// <summary>Test seam: when true, every write throws before touching SQLite.</summary>
    internal Func<bool>? FailWrites { get; set; }

    /// <summary>Test seam: tests opt out of the write-triggered prune so they control it.</summary>
    internal bool AutoPrune { get; set; } = true;

    private readonly Lock _lock = new();

    public LedgerShift RememberShift(CashShiftRecord shift)
    {
        lock (_lock)
        {
            var merged = Merge(Reading(() => FindLocked(shift.Id, shift.OpId), "read shift"), shift, _clock());
            _unsavedShifts[merged.Id] = merged;
            FlushLocked();
            AfterWriteLocked();
            return merged;
        }
    }

    /// <summary>
    /// Records an order's tender data from a patch carrying <c>posPayment</c>, merged into what
    /// the ledger already holds for that order. A patch without a status keeps the earlier one.
    /// </summary>
    public void RecordPayment(string orderId, JsonObject patch)
    {
        // A patch without a posPayment object, or a blank order id, is ignored without recording
        // anything.
        if (patch["posPayment"] is not JsonObject next || string.IsNullOrWhiteSpace(orderId)) return;
        string status = Str(patch["status"]);
        lock (_lock)
        {
            var prev = _unsavedPayments.TryGetValue(orderId, out var unsaved) ? unsaved
                : Reading(() => SqliteDb.Rows(_db, null, "SELECT pos_payment, status, at_ms FROM ledger_payments WHERE order_id=$p0", orderId)
                    .Select(r => ParseObject((string)r[0]) is { } pp ? new PaymentRow(orderId, (long)r[2], (string)r[1], pp) : null)
                    .FirstOrDefault(), "read payment");
            var merged = prev != null ? MergePosPayment(prev.PosPayment, next) : (JsonObject)next.DeepClone();
            // An empty status in the patch keeps the earlier one; with no earlier row it stays
            // empty.
            string s = status.Length > 0 ? status : prev?.Status ?? "";
            _unsavedPayments[orderId] = new PaymentRow(orderId, _clock(), s, merged);
            FlushLocked();
            AfterWriteLocked();
        }
    }

    /// <summary>
    /// After a write: once nothing is left unsaved, clears <see cref="Fault"/> and runs a
    /// throttled prune. Callers hold the lock.
    /// </summary>
    private void AfterWriteLocked()
    {
        // Unsaved entries stay unsaved until SQLite takes them, so a stuck write is retried
        // on the next write.
        if (_unsavedShifts.Count > 0 || _unsavedPayments.Count > 0) return;
        // Fault is cleared only when nothing is left unsaved, so a write that fails again keeps
        // its reason visible.
        Fault = null;
        if (!AutoPrune) return;
        long now = _clock();
        // Throttles prune to once an hour. A negative difference, from a clock moved backwards,
        // lets the prune run rather than blocking it until the clock catches up.
        if (_lastPruneAtMs != long.MinValue && now - _lastPruneAtMs is >= 0 and < PruneThrottleMs) return;
        _lastPruneAtMs = now;
        try
        {
            PruneLocked(now);
        }
        catch (Exception e) when (IsIo(e)) { }
    }

    #endregion

    // Writes not yet taken by SQLite; reads see them before the database.
    private readonly Dictionary<string, LedgerShift> _unsavedShifts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PaymentRow> _unsavedPayments = new(StringComparer.Ordinal);

    /// <summary>
    /// Writes every unsaved shift and payment, with the payment's shift references, in ONE
    /// transaction. On failure they stay unsaved and <see cref="Fault"/> says why.
    /// </summary>
    private void FlushLocked()
    {
        if (_unsavedShifts.Count == 0 && _unsavedPayments.Count == 0) return;
        try
        {
            // Thrown as IOException so the test failure follows the same path as a real disk
            // error.
            if (FailWrites?.Invoke() == true) throw new IOException("disk refused the write");
            using var tx = _db.BeginTransaction();
            foreach (var e in _unsavedShifts.Values)
            {
                SqliteDb.Exec(_db, tx, """
                    INSERT INTO ledger_shifts(id, open_op, server_id, location_id, status, pending, updated_at, body)
                    VALUES($p0,$p1,$p2,$p3,$p4,$p5,$p6,$p7)
                    ON CONFLICT(id) DO UPDATE SET open_op=excluded.open_op, server_id=excluded.server_id, location_id=excluded.location_id,
                      status=excluded.status, pending=excluded.pending, updated_at=excluded.updated_at, body=excluded.body
                    """, e.Id, e.OpenOpId, e.ServerId, e.LocationId, e.Status, e.Pending ? 1 : 0, e.UpdatedAtMs,
                    JsonSerializer.Serialize(e, GarvoraJson.Options));
            }
            foreach (var e in _unsavedPayments.Values)
            {
                SqliteDb.Exec(_db, tx, """
                    INSERT INTO ledger_payments(order_id, at_ms, status, pos_payment) VALUES($p0,$p1,$p2,$p3)
                    ON CONFLICT(order_id) DO UPDATE SET at_ms=excluded.at_ms, status=excluded.status, pos_payment=excluded.pos_payment
                    """, e.OrderId, e.AtMs, e.Status, e.PosPayment.ToJsonString());
                // Refs are rebuilt from scratch on each write, so a shift no longer named by the
                // latest merged payment stops matching it.
                SqliteDb.Exec(_db, tx, "DELETE FROM ledger_payment_refs WHERE order_id=$p0", e.OrderId);
                foreach (var r in ShiftRefs(e.PosPayment))
                    SqliteDb.Exec(_db, tx, "INSERT OR IGNORE INTO ledger_payment_refs(ref, order_id) VALUES($p0,$p1)", r, e.OrderId);
            }
            tx.Commit();
            // Cleared only after Commit, so a failure anywhere keeps every entry for the next
            // flush and none is half-saved.
            _unsavedShifts.Clear();
            _unsavedPayments.Clear();
        }
        catch (Exception e) when (IsIo(e))
        {
            Fault = "write: " + e.Message;
        }
    }

    /// <summary>The one read funnel: errors the caller must see become <see cref="ShiftLedgerException"/>.</summary>
    private T Reading<T>(Func<T> block, string what)
    {
        try
        {
            return block();
        }
        catch (Exception e) when (IsIo(e))
        {
            Fault = "read: " + e.Message;
            throw new ShiftLedgerException("shift ledger: " + what + " failed: " + e.Message, e);
        }
    }

    /// <summary>Unsaved shifts first, then the newest row whose id, server id or open op matches. Caller holds the lock.</summary>
    private LedgerShift? FindLocked(string? id, string? opId)
    {
        id = id?.Trim() ?? "";
        // With no op given, it is taken from the id when that id is a local placeholder.
        string op = !string.IsNullOrWhiteSpace(opId) ? opId.Trim() : ShiftOps.OpenOpOf(id);
        if (id.Length == 0 && op.Length == 0) return null;
        foreach (var s in _unsavedShifts.Values)
            if ((id.Length > 0 && (s.Id == id || s.ServerId == id)) || (op.Length > 0 && s.OpenOpId == op)) return s;
        var row = SqliteDb.Rows(_db, null, """
            SELECT body FROM ledger_shifts WHERE ($p0<>'' AND (id=$p0 OR server_id=$p0)) OR ($p1<>'' AND open_op=$p1) ORDER BY updated_at DESC LIMIT 1
            """, id, op).FirstOrDefault();
        return row == null ? null : Decode((string)row[0]);
    }

    private static LedgerShift Decode(string body) =>
        JsonSerializer.Deserialize<LedgerShift>(body, GarvoraJson.Options)
            ?? throw new InvalidDataException("empty shift body");

    private static JsonObject? ParseObject(string text) => JsonText.ParseObject(text);

    public LedgerShift? Shift(string? shiftId, string? openOpId = null)
    {
        lock (_lock)
        {
            return Reading(() => FindLocked(shiftId, openOpId), "read shift");
        }
    }

    /// <summary>Every open shift of a location, unsaved ones included, newest first.</summary>
    public IReadOnlyList<LedgerShift> OpenShifts(string locationId)
    {
        lock (_lock)
        {
            var disk = Reading(() => SqliteDb.Rows(_db, null, "SELECT body FROM ledger_shifts WHERE location_id=$p0 AND status='open' ORDER BY updated_at DESC", locationId)
                    .Select(r => Decode((string)r[0])).ToList(), "read open shifts");
            if (_unsavedShifts.Count == 0) return disk;
            // A shift that is unsaved replaces its disk row even when it is no longer open, so a
            // close that failed to save already hides the shift.
            return disk.Where(s => !_unsavedShifts.ContainsKey(s.Id))
                .Concat(_unsavedShifts.Values.Where(s => s.LocationId == locationId && s.Status == "open"))
                .OrderByDescending(s => s.UpdatedAtMs).ToList();
        }
    }

    /// <summary>One shift's whole story from the device: the opening float, its movements,
    /// and the tender lines of every payment that names it, in time order.</summary>
    public ShiftOps.Ledger LedgerOf(CashShiftRecord shift, long? countedMinor = null)
    {
        lock (_lock)
        {
            return Reading(() =>
            {
                var entry = Merge(FindLocked(shift.Id, shift.OpId), shift, _clock());
                // Empty ids are removed so a line with no shift cannot match a shift that lacks a
                // server id.
                var ids = new[] { entry.Id, entry.ServerId }.Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
                var rows = new List<PaymentRow>();
                var names = entry.Names();
                if (names.Count > 0)
                {
                    // One numbered parameter per name; a shift with no names skips the query,
                    // since SQL IN () would be invalid.
                    var inList = string.Join(",", names.Select((_, i) => $"$p{i}"));
                    foreach (var r in SqliteDb.Rows(_db, null, $"""
                        SELECT p.order_id, p.status, p.pos_payment, p.at_ms FROM ledger_payments p
                        WHERE p.order_id IN (SELECT order_id FROM ledger_payment_refs WHERE ref IN ({inList}))
                        """, names.ToArray<object>()))
                    {
                        string id = (string)r[0];
                        // An unsaved copy is newer than the stored one; it is added below instead,
                        // so each order is counted once.
                        if (_unsavedPayments.ContainsKey(id)) continue;
                        var pp = ParseObject((string)r[2]) ?? throw new InvalidDataException($"unreadable payment {id}");
                        rows.Add(new(id, (long)r[3], (string)r[1], pp));
                    }
                    var nameSet = names.ToHashSet(StringComparer.Ordinal);
                    rows.AddRange(_unsavedPayments.Values.Where(p => ShiftRefs(p.PosPayment).Any(nameSet.Contains)));
                }
                // Sorted by time, then order id, so two payments with the same timestamp always
                // come out in the same order.
                var sales = rows.OrderBy(p => p.AtMs).ThenBy(p => p.OrderId, StringComparer.Ordinal)
                    .SelectMany(p => SalesOf(p.OrderId, p.Status, p.PosPayment, r => ids.Contains(r.Trim()) || ShiftOps.SameShift(r, entry.ServerId, entry.OpenOpId))).ToList();
                return new ShiftOps.Ledger
                {
                    OpeningFloatMinor = entry.OpeningFloatMinor,
                    Movements = new List<ShiftOps.Movement>(entry.Movements.Select(m => new ShiftOps.Movement(m.Type, m.AmountMinor))),
                    Sales = sales, CountedMinor = countedMinor,
                };
            }, "read shift ledger");
        }
    }

    public ShiftOps.Report Report(CashShiftRecord shift, double? counted = null)
        => ShiftOps.ShiftReport(LedgerOf(shift, counted is { } c ? MinorOf(c) : null));

    public int PaymentCount()
    {
        lock (_lock)
        {
            // The count covers saved rows only; unsaved payments are not included.
            return Reading(() => (int)SqliteDb.Scalar(_db, null, "SELECT COUNT(*) FROM ledger_payments"), "count");
        }
    }

    /// <summary>Every order id and shift id on disk.</summary>
    internal (IReadOnlySet<string> Orders, IReadOnlySet<string> Shifts) DiskIds()
    {
        lock (_lock)
        {
            return Reading(() => ((IReadOnlySet<string>)SqliteDb.Rows(_db, null, "SELECT order_id FROM ledger_payments").Select(r => (string)r[0]).ToHashSet(StringComparer.Ordinal),
                (IReadOnlySet<string>)SqliteDb.Rows(_db, null, "SELECT id FROM ledger_shifts").Select(r => (string)r[0]).ToHashSet(StringComparer.Ordinal)), "ids");
        }
    }

    // --- pruning ---

    /// <summary>Closed and no longer pending: the one state of a shift that may be forgotten.</summary>
    public static bool Settled(LedgerShift s) => s.Status != "open" && !s.Pending && s.ServerId.Length > 0;

    /// <summary>A shift is deleted once it is settled and left untouched for
    /// <paramref name="retainMs"/>.</summary>
    public static bool ShiftDeletable(LedgerShift s, long now, long retainMs)
        => Settled(s) && now - s.UpdatedAtMs > retainMs;

    /// <summary>A payment is never deleted within <paramref name="settledKeepMs"/> of its last
    /// write, nor while a shift it names is unsettled. It goes when every shift it names is
    /// known, settled and untouched for <paramref name="settledKeepMs"/>, else after
    /// <paramref name="retainMs"/>.</summary>
    public static bool PaymentDeletable(long atMs, IReadOnlyCollection<string> refs, Func<string, LedgerShift?> shiftOf,
        long now, long settledKeepMs, long retainMs)
    {
        // A payment written within the keep window is never deleted, whatever its shifts look
        // like; this also covers a clock that jumped back only if the difference stays small.
        if (now - atMs <= settledKeepMs) return false;
        var tagged = refs.Select(shiftOf).OfType<LedgerShift>().ToList();
        // Refs that name no known shift are skipped here, so an unknown shift does not block
        // deletion; it only forces the longer retention below.
        if (tagged.Any(s => !Settled(s))) return false;
        // Early deletion needs every ref resolved to a known settled shift. A payment with no refs
        // always waits for the full retention.
        if (refs.Count > 0 && tagged.Count == refs.Count && tagged.All(s => now - s.UpdatedAtMs > settledKeepMs)) return true;
        return now - atMs > retainMs;
    }

    private const long DayMs = 86400000L;

    /// <summary>Force/test seam: one full prune pass, now.</summary>
    public int PruneNow()
    {
        lock (_lock)
        {
            return Reading(() => PruneLocked(_clock()), "prune");
        }
    }

    /// <summary>Caller holds <see cref="_lock"/>. Deletes payments, then shifts, in one transaction.</summary>
    private int PruneLocked(long now)
    {
        long retain = RetainMs;
        using var tx = _db.BeginTransaction();
        // Only the columns the prune rules read are loaded; these LedgerShift values are partial
        // and must not be written back.
        var records = SqliteDb.Rows(_db, tx, "SELECT id, server_id, open_op, status, pending, updated_at FROM ledger_shifts")
            .Select(r => new LedgerShift
            {
                Id = (string)r[0], ServerId = (string)r[1], OpenOpId = (string)r[2],
                Status = (string)r[3], Pending = (long)r[4] != 0, UpdatedAtMs = (long)r[5],
            })
            .ToList();
        var byName = new Dictionary<string, LedgerShift>(StringComparer.Ordinal);
        // TryAdd keeps the first shift seen for a name, so when two rows share a server id or open
        // op, later ones are ignored for the payment check.
        foreach (var s in records) foreach (var n in s.Names()) byName.TryAdd(n, s);
        // Only payments older than the keep window are loaded, matching the first test in
        // PaymentDeletable, so newer rows are never candidates.
        var rows = SqliteDb.Rows(_db, tx, "SELECT order_id, at_ms FROM ledger_payments WHERE at_ms < $p0", now - SettledKeepMs)
            .ToDictionary(r => (string)r[0], r => (long)r[1], StringComparer.Ordinal);
        var refs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var r in SqliteDb.Rows(_db, tx, "SELECT r.order_id, r.ref FROM ledger_payment_refs r JOIN ledger_payments p ON p.order_id = r.order_id WHERE p.at_ms < $p0",
                     now - SettledKeepMs))
        {
            string oid = (string)r[0];
            if (!refs.TryGetValue(oid, out var rs)) refs[oid] = rs = [];
            rs.Add((string)r[1]);
        }
        var droppedPayments = rows
            .Where(kv => PaymentDeletable(kv.Value, refs.GetValueOrDefault(kv.Key) ?? [], name => byName.GetValueOrDefault(name), now, SettledKeepMs, retain))
            .Select(kv => kv.Key).ToList();
        var droppedShifts = records
            .Where(s => ShiftDeletable(s, now, retain))
            .Select(s => s.Id).ToList();
        foreach (var id in droppedPayments)
        {
            // Refs go before their payment, and both in the same transaction, so no ref is left
            // pointing at a deleted order.
            SqliteDb.Exec(_db, tx, "DELETE FROM ledger_payment_refs WHERE order_id=$p0", id);
            SqliteDb.Exec(_db, tx, "DELETE FROM ledger_payments WHERE order_id=$p0", id);
        }
        foreach (var id in droppedShifts) SqliteDb.Exec(_db, tx, "DELETE FROM ledger_shifts WHERE id=$p0", id);
        tx.Commit();
        return droppedPayments.Count + droppedShifts.Count;
    }

    public void Dispose()
    {
        // Taken under the lock so a call already in progress finishes before the connection
        // closes.
        lock (_lock) _db.Dispose();
    }

    #region private types

    private sealed record PaymentRow(string OrderId, long AtMs, string Status, JsonObject PosPayment);

    /// <summary>The order's shiftId and every payment's and partial's, each once.</summary>
    internal static IReadOnlyList<string> ShiftRefs(JsonObject pp)
    {
        var refs = new List<string>();
        AddRef(Str(pp["shiftId"]));
        foreach (var d in Objects(pp["payments"])) AddRef(Str(d["shiftId"]));
        foreach (var d in Objects(pp["partials"])) AddRef(Str(d["shiftId"]));
        return refs;

        void AddRef(string s)
        {
            if (s.Length > 0 && !refs.Contains(s)) refs.Add(s);
        }
    }

    /// <summary>
    /// Folds a server record into what the ledger already held (<paramref name="prev"/>). The
    /// record's values win, and empty text keeps the earlier value. A pending record keeps the
    /// earlier float when its own is zero, and keeps earlier movements it does not list, by id.
    /// </summary>
    internal static LedgerShift Merge(LedgerShift? prev, CashShiftRecord s, long now)
    {
        // An id that yields an open op is a local placeholder, not a server id, so it must not be
        // stored as ServerId.
        var isOpen = ShiftOps.OpenOpOf(s.Id).Length > 0;
        // The open op, once known, never changes, so later server records cannot re-key the shift
        // away from the op that opened it.
        string open = prev?.OpenOpId is { Length: > 0 } po ? po
            : !string.IsNullOrWhiteSpace(s.OpId) ? s.OpId.Trim() : ShiftOps.OpenOpOf(s.Id);
        long floatMinor = MinorOf(s.OpeningFloat);
        var moves = s.Movements.Select(m => new LedgerMovement(m.Id, m.Type, MinorOf(m.Amount), m.Reason, m.At)).ToList();
        // A pending snapshot may list only some movements; earlier movements with an id it does
        // not repeat are appended after its own, so an offline cash drop is not lost. Movements
        // without an id cannot be matched and are dropped. A non-pending record replaces the list
        // outright.
        var ms = prev == null || !s.Pending ? moves
            : [..moves, ..prev.Movements.Where(m => m.Id.Length > 0 && moves.All(x => x.Id != m.Id))];
        var entry = new LedgerShift
        {
            Id = prev?.Id ?? s.Id, OpenOpId = open,
            ServerId = !isOpen && s.Id.Length > 0 ? s.Id : prev?.ServerId ?? "",
            LocationId = s.LocationId.Length > 0 ? s.LocationId : prev?.LocationId ?? "",
            CashierSub = s.Cashier.Sub.Length > 0 ? s.Cashier.Sub : prev?.CashierSub ?? "",
            CashierName = s.Cashier.Name ?? prev?.CashierName ?? "",
            Status = s.Status, OpenedAt = s.OpenedAt.Length > 0 ? s.OpenedAt : prev?.OpenedAt ?? "",
            ClosedAt = s.ClosedAt ?? prev?.ClosedAt,
            // Money is kept, never overwritten with zero by a pending snapshot.
            OpeningFloatMinor = prev != null && s.Pending && floatMinor == 0 ? prev.OpeningFloatMinor : floatMinor,
            Movements = ms, CountedMinor = s.CountedCash is { } c ? MinorOf(c) : prev?.CountedMinor,
            Pending = s.Pending, UpdatedAtMs = now,
        };
        return entry;
    }

    /// <summary>The reverse projection, back to a server record.</summary>
    public static CashShiftRecord ToRecord(LedgerShift l)
    {
        var @out = new CashShiftRecord
        {
            Id = l.ServerId.Length > 0 ? l.ServerId : l.Id,
            OpId = l.OpenOpId.Length > 0 ? l.OpenOpId : null,
            LocationId = l.LocationId, Cashier = new(l.CashierSub, l.CashierName.Length > 0 ? l.CashierName : null),
            Status = l.Status, OpenedAt = l.OpenedAt,
            OpeningFloat = Major(l.OpeningFloatMinor),
            Movements = new List<CashMovement>(l.Movements.Select(m => new CashMovement
            {
                Id = m.Id, Type = m.Type, Amount = Major(m.AmountMinor), Reason = m.Reason, At = m.At,
            })),
            ClosedAt = l.ClosedAt, CountedCash = l.CountedMinor is { } cm ? Major(cm) : null, Pending = l.Pending,
        };
        return @out;
    }

    /// <summary>
    /// The newer object's keys win. When the older one has partials and the newer one carries
    /// a partials list, the two are merged by id (later wins, first-seen order kept), so a newer
    /// snapshot does not erase older tenders.
    /// </summary>
    internal static JsonObject MergePosPayment(JsonObject old, JsonObject next)
    {
        var @out = (JsonObject)old.DeepClone();
        // Applied before the partials merge, which then replaces the copied newer list with the
        // combined one.
        foreach (var kv in next) @out[kv.Key] = kv.Value?.DeepClone();
        var o = Objects(old["partials"]).ToList();
        var n = Objects(next["partials"]).ToList();
        // Partials are merged only when the older object had some and the newer one carries the
        // key at all. An empty newer list therefore keeps every older partial, while a newer list
        // with no older partials is taken as is.
        if (o.Count > 0 && next.ContainsKey("partials"))
        {
            var m = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            var order = new List<string>();
            int i = 0;
            foreach (var p in o.Concat(n))
            {
                var k = Str(p["id"]);
                // Partials without an id get a positional key that never collides with another, so
                // each one is kept rather than overwriting an earlier one.
                if (k.Length == 0) k = "#" + i++;
                if (!m.ContainsKey(k)) order.Add(k);
                m[k] = p;
            }
            @out["partials"] = new JsonArray(order.Select(k => m[k].DeepClone()).ToArray());
        }
        return @out;
    }

    private static IEnumerable<JsonObject> Objects(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>() : Array.Empty<JsonObject>();

    internal static string Str(JsonNode? e) => e is JsonValue v && v.GetValueKind() is JsonValueKind.String ? v.GetValue<string>().Trim() : "";
    internal static double Num(JsonNode? e) => e is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.Number => v.TryGetValue<double>(out var d) ? d : double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0d,
            JsonValueKind.String => double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d,
            _ => 0d,
        } : 0d;
    private static string TerminalKey(JsonNode? e)
    {
        if (e is not JsonObject o) return "";
        var d = Str(o["deviceId"]);
        return d.Length > 0 ? d : Str(o["vendor"]);
    }

    #region what each payment did to the shift

    /// <summary>
    /// One payment row as (method, amount, tip, terminal, shift): one line per listed payment;
    /// else the whole order as one line when it names a shift or has no partials; else one line
    /// per partial that names a shift. The second value is the order tip no line carries
    /// (none when the lines come from partials).
    /// </summary>
    private static (List<Line> Lines, long SingleTip) MoneyLines(JsonObject pp)
    {
        string orderShift = Str(pp["shiftId"]);
        var payments = Objects(pp["payments"]).ToList();
        var partials = Objects(pp["partials"]).ToList();
        var lines = payments.Count > 0
            ? payments.Select(p => new Line(
                Str(p["mode"]) is { Length: > 0 } m1 ? m1 : Str(p["method"]),
                MinorOf(Num(p["amount"])), MinorOf(Num(p["tip"])),
                TerminalKey(p["terminal"]) is { Length: > 0 } a ? a : TerminalKey(pp["terminal"]),
                Str(p["shiftId"]) is { Length: > 0 } a2 ? a2 : orderShift)).ToList()
            : orderShift.Length > 0 || partials.Count == 0
                ? [new(Str(pp["method"]), MinorOf(Num(pp["total"])), 0, TerminalKey(pp["terminal"]), orderShift)]
                : partials.Where(p => Str(p["shiftId"]).Length > 0)
                    .Select(p => new Line(Str(p["method"]), (long)Math.Round(Num(p["amountMinor"]), MidpointRounding.AwayFromZero),
                        (long)Math.Round(Num(p["tipMinor"]), MidpointRounding.AwayFromZero), TerminalKey(p["terminal"]), Str(p["shiftId"]))).ToList();
        // Lines built from partials carry their own tips, so no order tip is left over.
        if (payments.Count == 0 && orderShift.Length == 0 && partials.Count > 0) return (lines, 0);
        long tip = MinorOf(Num(pp["tip"]));
        // The order tip minus what lines already carry, never negative: a tip of 500 with line
        // tips of 200 leaves 300.
        long singleTip = Math.Max(tip - lines.Sum(l => l.TipMinor), 0);
        return (lines, singleTip);
    }

    private sealed record Line(string Method, long AmountMinor, long TipMinor, string Terminal, string Shift);

    /// <summary>
    /// What this order's tendering did to the tracked shifts: the lines whose shift matches.
    /// A cancelled order, or one charged by an agent, touched none. The terminal is kept only
    /// on a card sale; other sales leave it empty.
    /// </summary>
    internal static IReadOnlyList<ShiftOps.Sale> SalesOf(string orderId, string status, JsonObject pp, Func<string, bool> matches)
    {
        // Status is matched without regard to case, and any agent object marks the order as
        // charged elsewhere.
        if (status.Equals("cancelled", StringComparison.OrdinalIgnoreCase) || pp["agent"] is JsonObject) return [];
        string orderShift = Str(pp["shiftId"]);
        bool hasPpayments = Objects(pp["partials"]).Any();
        // Only the shift the order itself names may carry the order-level tip, and only on
        // its first matching line.
        bool tipShift = orderShift.Length > 0 && matches(orderShift);
        var (moneyLines, moneySingleTip) = MoneyLines(pp);
        var lines = moneyLines.Where(l => l.Shift.Length > 0 && matches(l.Shift)).ToList();
        if (lines.Count == 0) return [];
        long tip = tipShift ? moneySingleTip : 0;
        var @out = new List<ShiftOps.Sale>(lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // The leftover order tip goes on the first matching line only; tip is then zeroed so
            // it is never counted twice.
            long t = l.TipMinor + tip;
            tip = 0;
            @out.Add(new(orderId, l.Method, l.AmountMinor, t,
                tipShift && i == 0 && (orderShift.Length > 0 || !hasPpayments),
                l.Method.Equals("card", StringComparison.OrdinalIgnoreCase) ? l.Terminal : ""));
        }
        return @out;
    }

    #endregion

    #region money: integer cents

    /// <summary>
    /// Converts through decimal so binary noise in the double does not shift the cent, then rounds
    /// halves away from zero: 12.345 becomes 1235, -0.005 becomes -1. NaN and infinities give 0
    /// rather than throwing.
    /// </summary>
    public static long MinorOf(double amount) => double.IsFinite(amount) ? (long)Math.Round((decimal)amount * 100m, MidpointRounding.AwayFromZero) : 0L;
    /// <summary>
    /// Converts back through decimal so 1235 yields exactly 12.35 rather than a value drifted by
    /// binary division.
    /// </summary>
    public static double Major(long minor) => (double)(minor / 100m);

    public static CashReport CashReportOf(CashShiftRecord shift, ShiftOps.Report r, long generatedAtMs)
    {
        var g = new CashReport
        {
            ShiftId = shift.Id, LocationId = shift.LocationId, Cashier = shift.Cashier,
            OpenedAt = shift.OpenedAt, ClosedAt = shift.ClosedAt,
            GeneratedAt = DateTimeOffset.FromUnixTimeMilliseconds(generatedAtMs)
                .UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            OpeningFloat = shift.OpeningFloat,
            Cash = new(r.Cash.Count, Major(r.Cash.TotalMinor)),
            Card = new(r.Card.Count, Major(r.Card.TotalMinor)),
            CardByTerminal = r.CardByTerminal.ToDictionary(kv => kv.Key, kv => new MethodAgg(kv.Value.Count, Major(kv.Value.TotalMinor))),
            Other = new(r.Other.Count, Major(r.Other.TotalMinor)),
            Tips = r.Tips.Count > 0 || r.Tips.TotalMinor > 0 ? new MethodAgg(r.Tips.Count, Major(r.Tips.TotalMinor)) : null,
            GrossSales = Major(r.GrossSalesMinor), OrdersCount = r.OrdersCount,
            PayIn = Major(r.PayInMinor), PayOut = Major(r.PayOutMinor), Drops = Major(r.DropsMinor),
            ExpectedCash = Major(r.ExpectedCashMinor),
            CountedCash = r.CountedMinor is { } cm ? Major(cm) : null,
            Discrepancy = r.DiscrepancyMinor is { } dm ? Major(dm) : null,
        };
        return g;
    }

    #endregion

    #endregion
}
