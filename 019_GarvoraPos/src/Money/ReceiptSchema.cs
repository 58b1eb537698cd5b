/*
 * Finds which optional columns the receipts and receipt_items tables have, builds SELECT
 * statements that name only those columns, and turns the returned rows into Receipt, ReceiptItem
 * and payment-adjustment objects. Probe must run first. It sets the column flags and row positions
 * that ReceiptsSql, ReadItems, ReadPaymentAdjustments and Map all read, so a row passed to Map
 * must come from the same instance's ReceiptsSql. Item rows are read in a separate query, grouped
 * by receipt id, and attached in Map. Static cell helpers turn untyped cells into strings and
 * numbers; missing or mistyped cells become empty, null or zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Pos.Money;

/// <summary>Per-column schema probe + row projection for the receipts queries: store/history/range/
/// byNumber read explicit gated columns, never <c>SELECT *</c>.</summary>
internal sealed class ReceiptSchema
{
    /// <summary>
    /// Deserialization target for the receipt_items snapshot JSON. Every field defaults to null, so
    /// keys missing from the JSON stay null, and ParseLineSnapshot later turns blank values into
    /// null too.
    /// </summary>
    internal sealed record LineSnapshot(
        string? ItemType = null,
        string? LineId = null,
        string? VariantId = null,
        string? ProviderSub = null,
        string? SellerSub = null,
        string? SerialNumber = null,
        string? SerialKind = null,
        string? WarrantyUntil = null);

    /// <summary>
    /// Set by Probe when receipt_items has a snapshot column. ReadItems then selects it as cell 9.
    /// </summary>
    private bool _hasSnapshot;
    /// <summary>
    /// When true, audit occupies row cell 21 and every later column moves right by one.
    /// </summary>
    private bool _hasAudit;
    private bool _hasClientKey;
    /// <summary>0-based row index of client_key — positions shift with the audit column.</summary>
    private int _clientKeyAt;
    /// <summary>True when receipts carries correction_kind and original_receipt_id — gates the
    /// tender-correction filter.</summary>
    private bool _hasCorrectionKind;

    /// <summary>
    /// Row positions of the optional columns, or -1 when the column is absent. Map and
    /// ReadPaymentAdjustments test for &gt;= 0 before reading.
    /// </summary>
    private int _discountAt = -1, _terminalAt = -1, _paymentsAt = -1, _tableAt = -1, _voidAt = -1;
    /// <summary>
    /// Column list that Probe builds in the same order as the positions above. ReceiptsSql splices
    /// it into every receipts SELECT.
    /// </summary>
    private string _columns = "";
    public bool HasPayments => _paymentsAt >= 0;

    /// <summary>Base columns (indexes 0–20), then audit and client_key when present, then the gated
    /// columns discount, terminal, payments, table_label, void in that order — each present column
    /// shifts the indexes after it.</summary>
    public static ReceiptSchema Probe(IReceiptsDb db)
    {
        var s = new ReceiptSchema
        {
            _hasSnapshot = db.Rows("PRAGMA table_info(receipt_items)")
                .Any(r => Str(r, 1) == "snapshot"),
        };
        var receiptCols = db.Rows("PRAGMA table_info(receipts)")
            .Select(r => Str(r, 1)).ToHashSet(StringComparer.Ordinal);
        s._hasAudit = receiptCols.Contains("audit");
        var auditCol = s._hasAudit ? ", audit" : "";
        s._hasClientKey = receiptCols.Contains("client_key");
        // This is computed even when client_key is absent, but Map reads it only if _hasClientKey
        // is true.
        s._clientKeyAt = s._hasAudit ? 22 : 21;
        // Example: with audit present and client_key absent, nextAt starts at 22. If only discount
        // and payments also exist, discount gets 22 and payments 23, while terminal, table_label
        // and void stay -1.
        var nextAt = 21 + (s._hasAudit ? 1 : 0) + (s._hasClientKey ? 1 : 0);
        // Hands out the next position only for a column that exists, then advances. The call order
        // below therefore has to match the order of moreCols.
        int? Optional(string col) { if (!receiptCols.Contains(col)) return null; var at = nextAt; nextAt++; return at; }
        s._discountAt = Optional("discount") ?? -1;
        s._terminalAt = Optional("terminal") ?? -1;
        s._paymentsAt = Optional("payments") ?? -1;
        s._tableAt = Optional("table_label") ?? -1;
        s._voidAt = Optional("void") ?? -1;
        // The tender-correction filter needs both columns, because the SQL reads correction_kind
        // and ReadPaymentAdjustments reads original_receipt_id.
        s._hasCorrectionKind = receiptCols.Contains("correction_kind") && receiptCols.Contains("original_receipt_id");
        var moreCols = (s._discountAt >= 0 ? ", discount" : "") + (s._terminalAt >= 0 ? ", terminal" : "")
            + (s._paymentsAt >= 0 ? ", payments" : "") + (s._tableAt >= 0 ? ", table_label" : "") + (s._voidAt >= 0 ? ", void" : "");
        s._columns = "id, number, type, location_id, order_id, order_number, shift_id, cashier_sub, cashier_name, issued_at, date, currency, subtotal, service_fee, tip, total, pay_method, received, change, original_receipt_id, reason"
            + auditCol + (s._hasClientKey ? ", client_key" : "") + moreCols;
        return s;
    }

    public string ReceiptsSql(string? where, string orderBy, int? limit = null)
    {
        // IFNULL treats a NULL correction_kind as '', so corrections without a kind are still
        // returned.
        const string notTenderCorrection =
            "NOT (type = 'correction' AND IFNULL(correction_kind, '') = 'tender')";
        var joined = _hasCorrectionKind ? notTenderCorrection : null;
        // The caller's condition is wrapped in parentheses so an OR inside it cannot escape the
        // AND. Example: "a OR b" becomes "(a OR b) AND NOT (...)". With no condition and no
        // filter, the WHERE clause is left out.
        var whereClause = where switch { { } w when joined is not null => $"({w}) AND {joined}", { } w => w, _ => joined };
        return $"SELECT {_columns} FROM receipts"
            + (whereClause is null ? "" : " WHERE " + whereClause)
            + " ORDER BY " + orderBy
            + (limit is { } n ? " LIMIT " + n.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>Signed tender-switch adjustments that annotate the sale printout without changing
    /// its original payments[] audit snapshot.</summary>
    public Dictionary<string, List<ReceiptPaymentAdjustment>> ReadPaymentAdjustments(
        IReceiptsDb db, IReadOnlyCollection<string> saleIds)
    {
        var result = new Dictionary<string, List<ReceiptPaymentAdjustment>>(StringComparer.Ordinal);
        // Returning early also prevents an empty IN () list, which InList would produce from no
        // ids.
        if (!_hasCorrectionKind || saleIds.Count == 0)
        {
            return result;
        }

        // The literal '' keeps original_receipt_id at cell 0 and pay_method at cell 2 when the
        // table has no payments column. In that case ParsePayments yields [], no removed leg is
        // found, and every row is skipped.
        var paymentsSql = _paymentsAt >= 0 ? "payments" : "''";
        var rows = db.Rows(
            $"SELECT original_receipt_id, {paymentsSql}, pay_method, issued_at, reason "
            + $"FROM receipts WHERE type = 'correction' AND "
            + $"correction_kind = 'tender' AND original_receipt_id IN ({InList(saleIds)}) "
            + "ORDER BY issued_at, id");
        foreach (var row in rows)
        {
            var saleId = Str(row, 0);
            var payments = ParsePayments(Cell(row, 1));
            var refund = payments.FirstOrDefault(p => p.Amount < 0);
            var addedLeg = payments.FirstOrDefault(p => p.Amount > 0);
            // A tender switch is one removed and one added leg; without an added leg the new mode
            // falls back to the row's pay_method and the amount to the removed leg's.
            var newMode = addedLeg?.Mode ?? StrOrNull(row, 2);
            // Example: payments [{cash,-20},{card,20}] gives cash → card for 20. Payments
            // [{cash,-20}] with pay_method card gives the same result through the fallbacks.
            var addedAmount = addedLeg?.Amount ?? (refund == null ? 0 : -refund.Amount);
            // A row is dropped if it has no sale id, no negative leg, no new mode, or a
            // non-positive amount.
            if (saleId.Length > 0 && refund != null && newMode != null && addedAmount > 0)
            {
                if (!result.TryGetValue(saleId, out var list))
                {
                    list = []; result[saleId] = list;
                }

                list.Add(new ReceiptPaymentAdjustment(
                    refund.Mode, newMode, addedAmount, StrOrNull(row, 3), StrOrNull(row, 4)));
            }
        }

        return result;
    }

    public Dictionary<string, List<ReceiptItem>> ReadItems(IReceiptsDb db, string? where)
    {
        var map = new Dictionary<string, List<ReceiptItem>>();
        // The where argument is inserted as raw SQL, so callers must quote values with Lit or
        // InList. Ordering by idx keeps each receipt's item list in line order.
        var rows = db.Rows("SELECT receipt_id, idx, item_id, name, options, qty, unit_price, line_total, ref_idx"
            + (_hasSnapshot ? ", snapshot" : "")
            + " FROM receipt_items" + (where is null ? "" : " WHERE " + where) + " ORDER BY idx");
        foreach (var r in rows)
        {
            var rid = Str(r, 0);
            // With the snapshot column selected, it sits at cell 9, after the nine fixed item
            // columns.
            var snap = _hasSnapshot ? ParseLineSnapshot(Cell(r, 9)) : null;   // absent on pre-bump packs
            if (!map.TryGetValue(rid, out var list))
            {
                map[rid] = list = [];
            }

            list.Add(new ReceiptItem
            {
                Idx = Int(r, 1),
                ItemId = StrOrNull(r, 2),
                Name = Str(r, 3),
                Options = StrOrNull(r, 4),
                Qty = Num(r, 5),
                UnitPrice = Num(r, 6),
                LineTotal = Num(r, 7),
                RefIdx = RefIdxOf(Cell(r, 8)),
                ItemType = snap?.ItemType,
                LineId = snap?.LineId,
                VariantId = snap?.VariantId,
                ProviderSub = snap?.ProviderSub,
                SellerSub = snap?.SellerSub,
                SerialNumber = snap?.SerialNumber,
                SerialKind = snap?.SerialNumber is null ? null
                    : snap.SerialKind == "imei" ? "imei" : "serial",
                WarrantyUntil = snap?.SerialNumber is null ? null : snap.WarrantyUntil,
            });
        }

        return map;
    }

    /// <summary>Items of the given receipts; no ids → empty map without a query.</summary>
    public Dictionary<string, List<ReceiptItem>> ReadItemsOf(IReceiptsDb db, IReadOnlyCollection<string> receiptIds) =>
        receiptIds.Count != 0
            ? ReadItems(db, "receipt_id IN (" + InList(receiptIds) + ")")
            : new Dictionary<string, List<ReceiptItem>>();

    public Receipt Map(IReadOnlyList<object?> r, string locationId, IReadOnlyDictionary<string, List<ReceiptItem>>? items)
    {
        var id = Str(r, 0);
        // Positions 0–20 are fixed by the base column list that Probe builds. Later positions come
        // from the fields Probe set. Missing type defaults to sale, and a missing location falls
        // back to the caller's locationId.
        var rec = new Receipt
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
            Audit = _hasAudit ? ParseAudit(Cell(r, 21)) : null,
            Items = items?.GetValueOrDefault(id) ?? [],
            // Client-key idempotency anchor — prepayment-only.
            ClientKey = _hasClientKey && StrOrNull(r, 2) == "prepayment" ? StrOrNull(r, _clientKeyAt) : null,
            Discount = _discountAt >= 0 ? ParseJsonCell<ReceiptDiscount>(Cell(r, _discountAt)) : null,
            Terminal = _terminalAt >= 0 ? ParseJsonCell<ReceiptTerminal>(Cell(r, _terminalAt)) : null,
            // Table label: whitespace-only = no label.
            TableLabel = _tableAt < 0 ? null
                : StrOrNull(r, _tableAt)?.Trim() is { Length: > 0 } tl ? tl : null,
            Payments = _paymentsAt >= 0 ? ParseJsonCell<List<global::Garvora.Orders.Pay.PaymentShare>>(Cell(r, _paymentsAt)) ?? [] : [],
            Void = _voidAt >= 0 ? ParseJsonCell<ReceiptVoid>(Cell(r, _voidAt)) is { OpId.Length: > 0 } v ? v : null : null,
        };
        return rec;
    }

    /// <summary>receipts.payments as the captured-tender shape — bare JSON array, NULL/invalid → [].</summary>
    public static List<global::Garvora.Orders.Pay.PaymentShare> ParsePayments(object? raw) =>
        ParseJsonCell<List<global::Garvora.Orders.Pay.PaymentShare>>(raw) ?? [];

    /// <summary>SQL string-literal quoting (apostrophes doubled).</summary>
    public static string Lit(string s) => "'" + s.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>SQL IN-list of quoted literals.</summary>
    public static string InList(IEnumerable<string> values) => string.Join(", ", values.Select(Lit));

    /// <summary>v2 snapshot column — parse defensively, never throw: the column is optional (pre-bump
    /// packs leave it null) and blank fields become null.</summary>
    private static LineSnapshot? ParseLineSnapshot(object? raw)
    {
        // Non-string cells, blank text and JSON that fails to deserialize all give null.
        if (raw is not string json || string.IsNullOrWhiteSpace(json)) return null;
        return Garvora.Core.Json.GarvoraJson.TryDeserialize<LineSnapshot>(json, out var o) && o is not null
            ? new(BlankToNull(o.ItemType), BlankToNull(o.LineId), BlankToNull(o.VariantId), BlankToNull(o.ProviderSub), BlankToNull(o.SellerSub), BlankToNull(o.SerialNumber), BlankToNull(o.SerialKind), BlankToNull(o.WarrantyUntil))
            : null;
    }

    /// <summary>JSON TEXT receipt columns — null/invalid = absent, never throw.</summary>
    private static T? ParseJsonCell<T>(object? raw) where T : class =>
        raw is string json && !string.IsNullOrWhiteSpace(json)
        && Garvora.Core.Json.GarvoraJson.TryDeserialize<T>(json, out var o) ? o : null;

    /// <summary>The v2 <c>audit</c> column (JSON TEXT, optional — null on correction/pre-bump
    /// sales); null/absent/invalid never throws.</summary>
    private static ReceiptAudit? ParseAudit(object? raw) =>
        raw is string json && !string.IsNullOrWhiteSpace(json)
        && Garvora.Core.Json.GarvoraJson.TryDeserialize<ReceiptAudit>(json, out var o) ? o : null;

    /// <summary>ref_idx cell → int? (numeric cells only; anything else is absent).</summary>
    public static int? RefIdxOf(object? ri)
    {
        if (ri is null || !IsNumber(ri)) return null;
        // Fractional values are truncated toward zero by the cast. Example: 2.7 → 2.
        return (int)Convert.ToDouble(ri, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An index past the end of the row yields null instead of throwing, so optional positions read
    /// from a shorter row become absent.
    /// </summary>
    public static object? Cell(IReadOnlyList<object?> r, int i) => i < r.Count ? r[i] : null;
    private static bool IsNumber(object? o) => o is long or int or double or float or decimal or short or byte;

    /// <summary>
    /// Never null. Null, empty and non-string cells all become "".
    /// </summary>
    public static string Str(IReadOnlyList<object?> r, int i) => StrOrNull(r, i) ?? "";

    public static string? StrOrNull(IReadOnlyList<object?> r, int i) =>
        Cell(r, i) is string s && s.Length > 0 ? s : null;

    public static double Num(IReadOnlyList<object?> r, int i) =>
        Cell(r, i) is { } o && IsNumber(o) ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0;

    public static int Int(IReadOnlyList<object?> r, int i) =>
        Cell(r, i) is { } o && IsNumber(o) ? (int)Convert.ToDouble(o, CultureInfo.InvariantCulture) : 0;

    /// <summary>Whitespace-only or null → null.</summary>
    internal static string? BlankToNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;
}
