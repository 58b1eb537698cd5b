using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Core.Json;

namespace Garvora.Pos.Money;

/// <summary>
/// Posts receipt record/refund bodies to <c>/receipts</c> and reads a location's
/// receipts from an SQLite snapshot opened through <see cref="IReceiptsDb"/>.
/// </summary>
public sealed class ReceiptsClient(
    MoneyPost post,
    System.Func<string, CancellationToken, Task<IReceiptsDb?>>? dbOpener = null,
    Func<string>? newId = null)
{
    public const string Path = "/receipts";
    private readonly Func<string> _newId = newId ?? (() => Guid.NewGuid().ToString());

    public Task<Receipt> RecordReceiptAsync(RecordReceiptInput input, CancellationToken ct = default) =>
        PostForReceipt(RecordBody(input), ct);

    /// <summary>
    /// POST a pre-built record/refund body verbatim.
    /// </summary>
    public Task<Receipt> RecordReceiptBodyAsync(JsonObject body, CancellationToken ct = default) =>
        PostForReceipt(body, ct);

    /// <summary>The record body.</summary>
    public JsonObject RecordBody(RecordReceiptInput input)
    {
        // An explicit op id wins. Otherwise it is derived from the order, so records for the same
        // order share "rcp_{orderId}". Only orderless records get a fresh id. A whitespace-only
        // OrderId still yields "rcp_ " plus that whitespace.
        var opId = !string.IsNullOrWhiteSpace(input.ReceiptOpId)
            ? input.ReceiptOpId!
            : (input.OrderId is { } order ? $"rcp_{order}" : $"rcp_{_newId()}");
        var body = new JsonObject
        {
            ["action"] = "record",
            ["opId"] = opId,
            ["type"] = ReceiptWire.Wire(input.Type),
            ["locationId"] = input.LocationId,
        };
        // Blank optional strings are left out of the body entirely rather than sent as empty
        // values.
        if (!string.IsNullOrWhiteSpace(input.OrderId)) body["orderId"] = input.OrderId!;
        if (!string.IsNullOrWhiteSpace(input.OrderNumber)) body["orderNumber"] = input.OrderNumber!;
        if (!string.IsNullOrWhiteSpace(input.ShiftId)) body["shiftId"] = input.ShiftId!;
        body["items"] = new JsonArray(input.Items.Select(i => (JsonNode)i.ToJson()).ToArray());
        body["subtotal"] = CashShiftMath.Round2(input.Subtotal);
        body["serviceFee"] = CashShiftMath.Round2(input.ServiceFee);
        body["tip"] = CashShiftMath.Round2(input.Tip);
        body["total"] = CashShiftMath.Round2(input.Total);
        if (!string.IsNullOrWhiteSpace(input.Currency)) body["currency"] = input.Currency!;
        body["payMethod"] = ReceiptWire.Wire(input.PayMethod);
        // Received and change are sent only for cash, and each defaults to 0 when not given.
        if (input.PayMethod == PayMethod.Cash)
        {
            body["received"] = CashShiftMath.Round2(input.Received ?? 0);
            body["change"] = CashShiftMath.Round2(input.Change ?? 0);
        }
        if (!string.IsNullOrWhiteSpace(input.TerminalTransactionId))
            body["terminalTransactionId"] = input.TerminalTransactionId!;
        // Normalized payment-terminal block — allow-listed non-blank string keys only.
        if (TerminalBlockOf(input.Terminal) is { } terminalBlock)
            body["terminal"] = terminalBlock;
        if (input.Audit is not null) body["audit"] = MoneyApi.Encode(input.Audit);
        // whole-receipt discount + payments split
        if (input.Discount is { Amount: > 0 }) body["discount"] = MoneyApi.Encode(input.Discount);
        // The tax node is cloned because a JsonNode can only have one parent, and the caller keeps
        // the original.
        if (input.Tax is not null) body["tax"] = input.Tax.DeepClone();
        // A payments array is sent only for a split. A single payment is already described by
        // payMethod.
        if (input.Payments.Count > 1)
            body["payments"] = new JsonArray(input.Payments.Select(p => (JsonNode)new JsonObject
            {
                ["mode"] = p.Mode,
                ["amount"] = CashShiftMath.Round2(p.Amount),
            }).ToArray());
        // Dine-in: the table this bill belongs to, trimmed; omitted when the caller
        // carries none or only whitespace.
        var tableLabel = input.TableLabel?.Trim();
        if (tableLabel is { Length: > 0 }) body["tableLabel"] = tableLabel;
        return body;
    }

    /// <summary>
    /// Keeps only recognized normalized terminal keys (deviceId/vendor/acquirer/…); returns
    /// null when nothing allow-listed remains so the body omits the block.
    /// </summary>
    internal static JsonObject? TerminalBlockOf(JsonObject? terminal)
    {
        if (terminal is null) return null;
        var clean = new JsonObject();
        // Only listed keys holding non-blank string values are copied. Numbers, objects and
        // unknown keys are dropped.
        foreach (var key in TerminalKeys)
            if (terminal[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                clean[key] = s;
        return clean.Count > 0 ? clean : null;
    }

    private static readonly string[] TerminalKeys =
    [
        "deviceId", "vendor", "acquirer", "transactionId", "rrn", "authCode",
        "cardBrand", "last4", "entryMode",
    ];

    /// <summary>
    /// Posts a refund; a 409 from the server becomes a <see cref="RefundExceedsException"/>.
    /// </summary>
    public async Task<Receipt> RefundReceiptAsync(
        RefundReceiptInput input, CancellationToken ct = default, string? opId = null)
    {
        // A 409 (refund larger than what remains) is turned into RefundExceedsException. Other
        // statuses propagate unchanged.
        try { return await PostForReceipt(RefundBody(input, opId), ct).ConfigureAwait(false); }
        catch (StaffApiException e) when (e.Status == 409) { throw new RefundExceedsException(e.ErrorCode ?? e.Message); }
    }

    public JsonObject RefundBody(RefundReceiptInput input, string? opId = null)
    {
        // Refunds with no op id get a fresh "rfn_" id, so retries reuse the same id only when the
        // caller passes it back.
        var body = new JsonObject
        {
            ["action"] = "refund",
            ["opId"] = !string.IsNullOrWhiteSpace(opId) ? opId! : $"rfn_{_newId()}",
            ["locationId"] = input.LocationId,
            ["originalReceiptId"] = input.OriginalReceiptId,
        };
        // A full refund sends only the flag. A partial refund lists line index and quantity
        // instead.
        if (input.Full) body["full"] = true;
        else body["items"] = new JsonArray(input.Items.Select(l => (JsonNode)new JsonObject
        {
            ["idx"] = l.Idx,
            ["qty"] = l.Qty,
        }).ToArray());
        var reason = input.Reason?.Trim();
        if (reason is { Length: > 0 }) body["reason"] = reason;
        body["refundMethod"] = ReceiptWire.Wire(input.RefundMethod);
        if (!string.IsNullOrWhiteSpace(input.ShiftId)) body["shiftId"] = input.ShiftId!;
        // Restock is sent only when set, so the server's default applies otherwise.
        if (input.Restock is { } restock) body["restock"] = restock;
        if (input.Audit is not null) body["audit"] = MoneyApi.Encode(input.Audit);
        return body;
    }

    private async Task<Receipt> PostForReceipt(JsonObject body, CancellationToken ct)
    {
        // The response must carry a "receipt" node; a missing or null one throws.
        var body_ = await post(Path, body, ct).ConfigureAwait(false);
        return MoneyApi.Decode<Receipt>(body_["receipt"])
            ?? throw new InvalidOperationException("no receipt in /receipts response");
    }

    /// <summary>
    /// This location's receipts from the receipts DB; returns [] when there is no
    /// opener or it yields no database.
    /// </summary>
    public async Task<IReadOnlyList<Receipt>> LoadReceiptsAsync(string locationId, CancellationToken ct = default)
    {
        // A blank location or no opener yields an empty list without opening anything.
        if (string.IsNullOrWhiteSpace(locationId) || dbOpener is null) return [];
        // The database is disposed once parsing ends, because ParseReceipts materializes every row
        // first.
        using var db = await dbOpener(locationId, ct).ConfigureAwait(false);
        return db is { } d ? ParseReceipts(d, locationId) : Array.Empty<Receipt>();
    }

    /// <summary>
    /// Receipt rows → <see cref="Receipt"/> built from the table's column names
    /// (<c>cashier_sub</c> → <c>cashier.sub</c>, …), with their items attached.
    /// Optional columns are probed first and selected only when present; JSON-text
    /// cells (<c>audit</c>, <c>discount</c>, <c>terminal</c>, <c>payments</c>) are
    /// parsed, and numeric cells read as typed numbers.</summary>
    public static IReadOnlyList<Receipt> ParseReceipts(IReceiptsDb db, string locationId)
    {
        // The item snapshot column is optional; probe for it before selecting.
        bool hasSnapshot = db.Rows("PRAGMA table_info(receipt_items)")
            .Any(r => Str(r, 1) == "snapshot");
        // Items are grouped by receipt id before receipts are read, so each receipt can pick up
        // its lines with a single lookup. ORDER BY idx keeps each list in line order.
        var itemsByReceipt = new Dictionary<string, List<ReceiptItem>>();
        foreach (var r in db.Rows(
            "SELECT receipt_id, idx, item_id, name, options, qty, unit_price, line_total, ref_idx"
            + (hasSnapshot ? ", snapshot" : "") + " FROM receipt_items ORDER BY idx"))
        {
            var rid = Str(r, 0);
            // Snapshot fields — unparseable JSON degrades to null fields, never a dropped line.
            var snap = hasSnapshot ? ParseLineSnapshot(Cell(r, 9)) : null;
            // A receipt id seen for the first time gets a new list. Rows with a null receipt_id
            // collect under the empty string key.
            if (!itemsByReceipt.TryGetValue(rid, out var list)) itemsByReceipt[rid] = list = new();
            list.Add(new ReceiptItem
            {
                Idx = Int(r, 1),
                ItemId = StrOrNull(r, 2),
                Name = Str(r, 3),
                Options = StrOrNull(r, 4),
                Qty = Num(r, 5),
                UnitPrice = Num(r, 6),
                LineTotal = Num(r, 7),
                RefIdx = Cell(r, 8) is { } ref_ && IsNumber(ref_)
                    ? (int)Convert.ToDouble(ref_, CultureInfo.InvariantCulture) : null,
                ItemType = snap?.ItemType,
                LineId = snap?.LineId,
                VariantId = snap?.VariantId,
            });
        }

        // Optional columns gate on PRAGMA probes: selecting a missing column throws.
        var receiptCols = db.Rows("PRAGMA table_info(receipts)").Select(r => Str(r, 1)).ToHashSet(StringComparer.Ordinal);
        bool hasAudit = receiptCols.Contains("audit");
        var auditCol = hasAudit ? ", audit" : "";
        bool hasClientKey = receiptCols.Contains("client_key");
        // The client key follows reason (20) directly, or follows audit at 21 when audit is
        // selected.
        int clientKeyAt = hasAudit ? 22 : 21;
        // Column indices advance by the presence of earlier optional columns, so
        // presence is probed once and the row positions consumed in sequence.
        int nextAt = 21 + (hasAudit ? 1 : 0) + (hasClientKey ? 1 : 0);
        // Each optional column present takes the next row position, in the same order as
        // extraCols. Example: with audit and client_key present, nextAt starts at 23; if discount
        // and table_label exist but terminal and payments don't, discount reads at 23 and
        // table_label at 24.
        int Opt(string col) => receiptCols.Contains(col) ? nextAt++ : -1;
        int discountAt = Opt("discount");
        int terminalAt = Opt("terminal");
        int paymentsAt = Opt("payments");
        int tableAt = Opt("table_label");
        // The order of these fragments must match the order of the Opt calls above, or cells are
        // read from the wrong positions.
        var extraCols = (discountAt >= 0 ? ", discount" : "") + (terminalAt >= 0 ? ", terminal" : "")
                      + (paymentsAt >= 0 ? ", payments" : "") + (tableAt >= 0 ? ", table_label" : "");
        // The first 21 columns are fixed. Receipts are returned newest number first.
        return db.Rows(
            "SELECT id, number, type, location_id, order_id, order_number, shift_id, cashier_sub, cashier_name, "
            + "issued_at, date, currency, subtotal, service_fee, tip, total, pay_method, received, change, "
            + $"original_receipt_id, reason{auditCol}{(hasClientKey ? ", client_key" : "")}{extraCols} FROM receipts ORDER BY number DESC")
            .Select(r =>
            {
                var id = Str(r, 0);
                var receipt = new Receipt
                {
                    Id = id,
                    Number = Int(r, 1),
                    Type = StrOrNull(r, 2) ?? "sale",
                    LocationId = StrOrNull(r, 3) ?? locationId,
                    OrderId = StrOrNull(r, 4),
                    OrderNumber = StrOrNull(r, 5),
                    ShiftId = StrOrNull(r, 6),
                    Cashier = new CashierRef(Str(r, 7), StrOrNull(r, 8)),
                    IssuedAt = Str(r, 9),
                    Date = Str(r, 10),
                    Currency = StrOrNull(r, 11),
                    Subtotal = Num(r, 12),
                    ServiceFee = Num(r, 13),
                    Tip = Num(r, 14),
                    Total = Num(r, 15),
                    PayMethod = Str(r, 16),
                    Received = Num(r, 17),
                    Change = Num(r, 18),
                    OriginalReceiptId = StrOrNull(r, 19),
                    Reason = StrOrNull(r, 20),
                    Audit = hasAudit ? ParseAudit(Cell(r, 21)) : null,
                    Items = itemsByReceipt.GetValueOrDefault(id) ?? new(),
                    // The client key is only read for prepayment rows.
                    ClientKey = hasClientKey && StrOrNull(r, 2) == "prepayment" ? StrOrNull(r, clientKeyAt) : null,
                    Discount = discountAt >= 0 ? ParseJsonCell<ReceiptDiscount>(Cell(r, discountAt)) : null,
                    Terminal = terminalAt >= 0 ? ParseJsonCell<ReceiptTerminal>(Cell(r, terminalAt)) : null,
                    Payments = paymentsAt >= 0 ? ParseJsonCell<List<PaymentShare>>(Cell(r, paymentsAt)) ?? [] : [],
                    TableLabel = tableAt >= 0
                        ? StrOrNull(r, tableAt)?.Trim() is { Length: > 0 } tl ? tl : null
                        : null,
                };
                return receipt;
            })
            .ToList();
    }

    // ---- row-cell helpers ----

    /// <summary>receipt_items.snapshot — the line's modifier snapshot; unparseable or
    /// absent degrades to null fields so a line is never dropped.</summary>
    internal sealed record LineSnapshot(string? ItemType = null, string? LineId = null, string? VariantId = null);

    private static LineSnapshot? ParseLineSnapshot(object? raw)
    {
        if (raw is not string s || string.IsNullOrWhiteSpace(s)) return null;
        // A failed parse or a JSON null yields no snapshot. The line's fields then stay null.
        if (!GarvoraJson.TryDeserialize<LineSnapshot>(s, out var snap) || snap is null) return null;
        // Blank strings become null so that empty and absent read the same.
        return new LineSnapshot(Norm(snap.ItemType), Norm(snap.LineId), Norm(snap.VariantId));
    }

    internal static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;

    /// <summary>A JSON-text cell (discount/terminal/payments) → T, null on
    /// absent/unparseable (same shape guard as ParseAudit).</summary>
    private static T? ParseJsonCell<T>(object? raw) where T : class
    {
        if (raw is not string s || string.IsNullOrWhiteSpace(s)) return null;
        return GarvoraJson.TryDeserialize<T>(s, out var v) ? v : null;
    }

    /// <summary>The receipt's audit JSON cell → <see cref="ReceiptAudit"/>, null on
    /// absent/unparseable.</summary>
    private static ReceiptAudit? ParseAudit(object? raw)
    {
        if (raw is not string s || string.IsNullOrWhiteSpace(s)) return null;
        return GarvoraJson.TryDeserialize<ReceiptAudit>(s, out var a) ? a : null;
    }

    /// <summary>
    /// A position past the row's end reads as null instead of throwing.
    /// </summary>
    private static object? Cell(IReadOnlyList<object?> r, int i) => i < r.Count ? r[i] : null;

    private static bool IsNumber(object o) => o is long or int or double or float or decimal or short or byte;

    private static string Str(IReadOnlyList<object?> r, int i) => StrOrNull(r, i) ?? "";

    /// <summary>
    /// Empty strings count as null here, while Str maps both back to "".
    /// </summary>
    private static string? StrOrNull(IReadOnlyList<object?> r, int i) => Cell(r, i) is string s && s.Length > 0 ? s : null;

    /// <summary>Numeric cell; an absent or non-numeric cell reads as 0.</summary>
    private static double Num(IReadOnlyList<object?> r, int i) =>
        Cell(r, i) is { } o && IsNumber(o) ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// Fractional values are truncated toward zero, e.g. 2.9 becomes 2. Non-numeric cells read as
    /// 0.
    /// </summary>
    private static int Int(IReadOnlyList<object?> r, int i) =>
        Cell(r, i) is { } o && IsNumber(o) ? (int)Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0;
}

/// <summary>
/// Read-only view of the receipts SQLite tables: each row is a list of cells
/// (null/long/double/string). Disposable — the concrete impl owns the connection.
/// </summary>
public interface IReceiptsDb : IDisposable
{
    IReadOnlyList<IReadOnlyList<object?>> Rows(string sql);
}

/// <summary>
/// A receipts SQLite file opened with Microsoft.Data.Sqlite.
/// <see cref="KeyOf"/> gives the object key of a location's receipts DB.
/// </summary>
public sealed class SqliteReceiptsDb : IReceiptsDb
{
    private readonly Microsoft.Data.Sqlite.SqliteConnection _db;

    /// <summary>
    /// Bucket name for the receipts DB objects addressed by KeyOf.
    /// </summary>
    public const string DbBucket = "db.receipts.example";

    private SqliteReceiptsDb(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        _db = db;
    }

    public static SqliteReceiptsDb Open(string path)
    {
        // Read-only and unpooled, so the file handle is released when the DB is disposed.
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
        // Opening a missing file in read-only mode throws here instead of creating the file.
        conn.Open();
        return new SqliteReceiptsDb(conn);
    }

    /// <summary>Write downloaded bytes to the cache dir and open them. Returns null if bytes are null.</summary>
    public static SqliteReceiptsDb? FromBytes(byte[]? bytes, string cacheDir, string locationId)
    {
        if (bytes is null) return null;
        var dir = System.IO.Path.Combine(cacheDir, "receipts-db");
        System.IO.Directory.CreateDirectory(dir);
        // The file is named by location, so a later download for the same location overwrites it.
        var path = System.IO.Path.Combine(dir, $"{locationId}.db");
        // Writing the file fails if a connection to it is still open, so the previous DB must be
        // disposed first.
        System.IO.File.WriteAllBytes(path, bytes);
        return Open(path);
    }

    /// <summary>The receipts-DB object key for an owner's location.</summary>
    public static string KeyOf(string ownerId, string locationId) =>
        $"users/{ownerId}/receipts/{locationId}/receipts.db";

    public IReadOnlyList<IReadOnlyList<object?>> Rows(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<IReadOnlyList<object?>>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch
                {
                    long l => (object)l,
                    double d => d,
                    string s => s,
                    _ => null,
                };
            // All rows are buffered so the reader and command can be disposed before the caller
            // iterates.
            rows.Add(row);
        }
        return rows;
    }

    public void Dispose() => _db.Dispose();
}
