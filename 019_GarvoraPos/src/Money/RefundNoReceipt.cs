/*
 * Builds a refund without a receipt. A form of lines is changed only through functions that each
 * return a new form record. The form is checked by Problem, totalled with per-currency rounding
 * and turned into a JSON request body. Catalog entries come from menu categories and can be
 * widened with barcodes and variants from an inventory index, and Search, Scan and Pick turn them
 * into lines. Signature and WithOpId keep the operation id stable while the refund content is
 * unchanged, and ErrorOf maps a server reply to an error kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Pos.Scan;
using Garvora.Pos.Permissions;

namespace Garvora.Pos.Money;

/// <summary>Возврат без чека: строки, суммы, проверки и тело запроса.</summary>
public static class RefundNoReceipt
{
    public const int MaxLines = 100;
    public const int ReasonMax = 500;
    public const int NameMax = 200;

    /// <summary>
    /// Digits after the decimal point per currency code, compared after trimming and upper-casing;
    /// listed codes give 0 or 3, and anything else, including null or empty, gives 2.
    /// </summary>
    public static int CurrencyDigits(string cur) => ((cur ?? "").Trim().ToUpperInvariant()) switch
    {
        "BIF" or "CLP" or "DJF" or "GNF" or "VND" or "ISK" or "JPY" or "XPF" or "KMF" or "KRW"
            or "PYG" or "UYI" or "RWF" or "UGX" or "VUV" or "XAF" or "XOF" => 0,
        "TND" or "OMR" or "LYD" or "KWD" or "JOD" or "BHD" or "IQD" => 3,
        _ => 2,
    };

    public static double RoundCur(double v, string cur)
    {
        // NaN and infinities pass through unchanged, so the callers' positivity checks still see
        // them.
        if (!double.IsFinite(v)) return v;
        var k = Math.Pow(10, CurrencyDigits(cur));
        // Rounds half away from zero at the currency's precision; for example 12.5 JPY becomes 13.
        return Math.Round(v * k, MidpointRounding.AwayFromZero) / k;
    }

    // Числа с пробелами и запятой: разделители разрядов снимаются, запятая нормализуется.
    // Мусор и не-конечное — в ноль.
    public static double ParseNumber(string text)
    {
        // Null or empty text counts as 0; for example "1 234,5" loses its space, the comma becomes
        // a dot, and the result is 1234.5.
        if (string.IsNullOrEmpty(text)) return 0;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            if (!(char.IsWhiteSpace(ch) || ch == '\u00A0' || ch == '\u202F')) sb.Append(ch == ',' ? '.' : ch);
        return double.TryParse(
                sb.ToString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v)
            && double.IsFinite(v)
            ? v
            : 0;
    }

    /// <summary>
    /// The unit price is rounded before multiplying and the product is rounded again; for example 3
    /// × 0.333 USD gives 0.33 × 3 = 0.99.
    /// </summary>
    public static double LineTotal(double qty, double unitPrice, string cur) =>
        RoundCur(RoundCur(unitPrice, cur) * qty, cur);

    /// <summary>
    /// Lines with a non-positive or NaN quantity or price are skipped rather than rejected, and the
    /// sum is rounded once more.
    /// </summary>
    public static double Total(IReadOnlyList<NoReceiptLine> lines, string cur) =>
        RoundCur(
            lines.Where(l => l.Qty > 0 && l.UnitPrice > 0).Sum(l => LineTotal(l.Qty, l.UnitPrice, cur)),
            cur);

    /// <summary>
    /// The rounded total in minor units, for example 12.34 USD becomes 1234.
    /// </summary>
    public static long TotalMinor(IReadOnlyList<NoReceiptLine> lines, string cur) =>
        (long)Math.Round(Total(lines, cur) * Math.Pow(10, CurrencyDigits(cur)), MidpointRounding.AwayFromZero);

    // Первая проблема формы; null — можно отдавать. Порядок: пусто, много,
    // название, количество, цена, причина.
    public static NoReceiptProblem? Problem(IReadOnlyList<NoReceiptLine> lines, string reason)
    {
        // Lines are checked one at a time in their order, so a bad price on the first line is
        // reported before a missing name on the second.
        if (lines.Count == 0) return NoReceiptProblem.NoLines;
        if (lines.Count > MaxLines) return NoReceiptProblem.TooMany;
        foreach (var l in lines)
        {
            var name = l.Name.Trim();
            if (name.Length == 0 || CodePoints(name) > NameMax) return NoReceiptProblem.NoName;
            // Writing the check as !(x > 0) also rejects NaN.
            if (!(l.Qty > 0) || l.Qty > 1_000_000) return NoReceiptProblem.BadQty;
            if (!(l.UnitPrice > 0) || l.UnitPrice > 1_000_000_000_000) return NoReceiptProblem.BadPrice;
        }
        // The reason is checked only after every line passes.
        var r = (reason ?? "").Trim();
        if (r.Length == 0 || CodePoints(r) > ReasonMax) return NoReceiptProblem.NoReason;
        return null;
    }

    // Суррогатная пара считается за один символ.
    static int CodePoints(string s)
    {
        // A lone surrogate counts as one character.
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Only a role holding both the void and the no-receipt refund rights may refund alone; a null
    /// role needs a senior.
    /// </summary>
    public static NoReceiptAccess Access(RolePermissions? perms) =>
        perms != null && perms.CanVoid && perms.CanRefundWithoutReceipt ? NoReceiptAccess.Self : NoReceiptAccess.Senior;

    /// <summary>
    /// Null permissions count as able to approve; otherwise all three rights are required.
    /// </summary>
    public static bool CanApprove(RolePermissions? perms) =>
        perms == null || (perms.CanApprove && perms.CanVoid && perms.CanRefundWithoutReceipt);

    // Сначала точное совпадение кода, иначе поиск по вхождению в имя.
    public static IReadOnlyList<NoReceiptCatalogItem> Search(
        IReadOnlyList<NoReceiptCatalogItem> catalog, string query, int limit = 8)
    {
        var q = (query ?? "").Trim().ToLowerInvariant();
        // A blank query returns nothing instead of the whole catalog.
        if (q.Length == 0) return Array.Empty<NoReceiptCatalogItem>();
        // Codes and the query are compared trimmed and lower-cased; both passes keep catalog order
        // and stop at the limit.
        var exact = catalog.Where(c => c.AllCodes.Any(code => code.Trim().ToLowerInvariant() == q)).Take(limit).ToList();
        if (exact.Count > 0) return exact;
        var fuzzy = new List<NoReceiptCatalogItem>();
        fuzzy.AddRange(catalog.Where(c => c.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal)).Take(limit));
        return fuzzy;
    }

    public static IReadOnlyList<NoReceiptCatalogItem> CatalogOfMenu(IEnumerable<CdnCategory> categories)
    {
        // The first occurrence of an id across categories wins; entries with a blank id or a price
        // of zero or less are dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<NoReceiptCatalogItem>();
        foreach (var c in categories)
            foreach (var i in c.Items)
                if (!string.IsNullOrWhiteSpace(i.Id) && i.Price > 0 && seen.Add(i.Id))
                {
                    var code = i.PosCode?.Trim();
                    result.Add(new NoReceiptCatalogItem(
                        i.Id, i.Name, i.Price, null,
                        !string.IsNullOrEmpty(code) ? new[] { code } : Array.Empty<string>(),
                        string.IsNullOrWhiteSpace(i.ItemType) ? null : i.ItemType));
                }
        return result;
    }

    public static IReadOnlyList<NoReceiptCatalogItem> CatalogOf(IReadOnlyList<NoReceiptCatalogItem> items, InventoryIndex index)
    {
        // Without barcodes the items are returned as they are.
        if (index == null || index.ByBarcode.Count == 0) return items;
        var byId = new Dictionary<string, NoReceiptCatalogItem>(StringComparer.Ordinal);
        // Keeps the first item per id.
        foreach (var it in items) byId.TryAdd(it.Id, it);
        var codesByRef = new Dictionary<(string Item, string? Variant), List<string>>();
        var refOrder = new List<(string Item, string? Variant)>();
        var effPrice = new Dictionary<(string Item, string? Variant), double?>();
        var effName = new Dictionary<(string Item, string? Variant), string?>();
        // Barcodes are grouped by item and variant, and only when they point to a known item. Each
        // key's price and name come from the last barcode read for it.
        foreach (var (bc, p) in index.ByBarcode)
        {
            var catalogRef = BarcodeIndex.CatalogRefOf(p);
            if (!byId.ContainsKey(catalogRef.ItemId)) continue;
            var key = (catalogRef.ItemId, catalogRef.VariantId);
            if (!codesByRef.TryGetValue(key, out var list)) { codesByRef[key] = list = new(); refOrder.Add(key); }
            list.Add(bc);
            effPrice[key] = p.Price;
            effName[key] = p.Name;
        }
        var result = items.Select(it =>
        {
            // A base item gets its own barcodes added to its codes, with duplicates removed.
            if (!codesByRef.TryGetValue((it.Id, null), out var vb)) return it;
            return it with { Codes = it.AllCodes.Concat(vb).Distinct(StringComparer.Ordinal).ToList() };
        }).ToList();
        // Each variant becomes a new entry cloned from its base item and is placed after all base
        // items, in the order its barcodes were first seen.
        foreach (var key in refOrder)
        {
            if (key.Variant == null || !byId.TryGetValue(key.Item, out var b)) continue;
            // A variant without a positive price, or without a non-blank name, takes the value
            // from its base item.
            var price = effPrice.TryGetValue(key, out var pp) && pp > 0 ? pp.Value : b.Price;
            var name = effName.TryGetValue(key, out var ss) && ss != null && ss.Length > 0 && !string.IsNullOrWhiteSpace(ss) ? ss : b.Name;
            result.Add(b with { VariantId = key.Variant, Name = name, Price = price,
                                Codes = codesByRef[key].Distinct(StringComparer.Ordinal).ToList() });
        }
        return result;
    }

    public static bool RuRefused(IReadOnlyList<NoReceiptLine> lines, InventoryIndex index)
        => lines.Any(l =>
        {
            // Free lines without an item id never block the refund.
            if (string.IsNullOrWhiteSpace(l.ItemId)) return false;
            var f = index.SkuRuFlags(l.ItemId, l.VariantId);
            return f.IsAlcohol || f.RequiresMarking || f.RequiresCzMark;
        });

    public static bool IsRu(string country) =>
        string.Equals((country ?? "").Trim(), "RU", StringComparison.OrdinalIgnoreCase);

    public static string Signature(NoReceiptRefundForm f, string? shiftId)
    {
        var sb = new StringBuilder();
        // Covers the method, shift and each line's identity, quantity and rounded price. Reason,
        // currency and the names of catalog lines are left out, so editing them keeps the id.
        sb.Append(ReceiptWire.Wire(f.Method)).Append('|').Append(shiftId);
        foreach (var l in f.Lines)
        {
            sb.Append('|').Append(!string.IsNullOrWhiteSpace(l.VariantId) ? l.VariantId : !string.IsNullOrWhiteSpace(l.ItemId) ? l.ItemId : "free:" + l.Name.Trim());
            sb.Append(':').Append(l.Qty.ToString("R", CultureInfo.InvariantCulture))
              .Append('@').Append(RoundCur(l.UnitPrice, f.Currency).ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    public static NoReceiptRefundForm WithOpId(NoReceiptRefundForm f, string? shiftId, Func<string> newBase)
    {
        var sig = Signature(f, shiftId);
        // The current base is reused while the signature matches and the base is not blank, so
        // resubmitting unchanged content sends the same id. Any change in content draws a new
        // base.
        return f.OpSig == sig && !string.IsNullOrWhiteSpace(f.OpBase) ? f : f with { OpSig = sig, OpBase = newBase() };
    }

    /// <summary>
    /// Restocking applies only when it is requested and at least one line is not free.
    /// </summary>
    public static bool RestockOf(NoReceiptRefundForm f) => f.Restock && f.Lines.Any(l => !l.Free);

    public static JsonObject Body(string locationId, string opId, NoReceiptRefundForm f, string? shiftId, ReceiptAudit audit)
    {
        var body = new JsonObject
        {
            ["action"] = "refund", ["noReceipt"] = true,
            ["locationId"] = locationId, ["opId"] = opId,
            ["refundMethod"] = ReceiptWire.Wire(f.Method), ["reason"] = f.Reason.Trim()
        };
        // The shift id and currency are sent only when they are not blank; restock is sent only as
        // an explicit false.
        if (!string.IsNullOrWhiteSpace(shiftId)) body["shiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(f.Currency)) body["currency"] = f.Currency;
        if (!RestockOf(f)) body["restock"] = false;
        if (audit != null) body["audit"] = MoneyApi.Encode(audit);
        var arr = new JsonArray();
        foreach (var l in f.Lines)
        {
            var o = new JsonObject();
            var item = l.ItemId?.Trim();
            // A variant id is sent only together with an item id.
            if (!string.IsNullOrEmpty(item))
            {
                o["itemId"] = item;
                var v = l.VariantId?.Trim();
                if (!string.IsNullOrEmpty(v)) o["variantId"] = v;
            }
            // Quantity and price are sent as stored, without currency rounding.
            o["name"] = l.Name.Trim(); o["qty"] = l.Qty; o["unitPrice"] = l.UnitPrice;
            if (!string.IsNullOrWhiteSpace(l.ItemType)) o["itemType"] = l.ItemType!;
            arr.Add(o);
        }
        body["items"] = arr;
        return body;
    }

    public static NoReceiptError ErrorOf(int status, string code)
    {
        var c = code ?? "";
        // Known code fragments are checked first and override the status; status 0 means no
        // response.
        if (c.Contains("station_mode", StringComparison.Ordinal)) return NoReceiptError.StationMode;
        if (c.Contains("approver_no_rights", StringComparison.Ordinal)) return NoReceiptError.ApproverNoRights;
        if (c.Contains("op_conflict", StringComparison.Ordinal)) return NoReceiptError.OpConflict;
        return status switch
        {
            400 => NoReceiptError.Invalid,
            0 => NoReceiptError.Offline,
            403 => NoReceiptError.Forbidden,
            _ => NoReceiptError.Failed,
        };
    }

    // Целое — без дробной части, дробь — в формате "R".
    static string Fmt(double v) => Math.Abs(v - Math.Round(v)) < 1e-9
        ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
        : v.ToString("R", CultureInfo.InvariantCulture);

    public static NoReceiptRefundForm Pick(NoReceiptRefundForm f, NoReceiptCatalogItem item)
    {
        var lines = f.Lines.ToList();
        // The same item and variant (ordinal, null matching null) adds one to the existing line
        // instead of adding a new line.
        var i = lines.FindIndex(l => l.ItemId == item.Id && l.VariantId == item.VariantId);
        // Clearing the query and error lets the search field reset after a pick.
        if (i >= 0) { lines[i] = lines[i] with { QtyText = Fmt(lines[i].Qty + 1) }; return f with { Lines = lines, Query = "", Error = null }; }
        // New keys are "l" plus a counter that only grows, so keys are not reused after a removal.
        lines.Add(new NoReceiptLine("l" + f.NextKey.ToString(CultureInfo.InvariantCulture),
            item.Name, "1", Fmt(item.Price), item.Id, item.VariantId, item.Price, item.ItemType));
        return f with { Lines = lines, NextKey = f.NextKey + 1, Query = "", Error = null };
    }

    public static NoReceiptRefundForm Scan(NoReceiptRefundForm f, string code)
    {
        var c = (code ?? "").Trim();
        if (c.Length == 0) return f;
        // The first catalog entry with a code matching case-insensitively wins.
        var item = f.Catalog.FirstOrDefault(x => x.AllCodes.Any(k => string.Equals(k.Trim(), c, StringComparison.OrdinalIgnoreCase)));
        if (item != null) return Pick(f, item);
        // An unknown code is left in the query so it can be searched by name.
        return f with { Query = c };
    }

    /// <summary>
    /// A free line has no item id and an empty price text, so the user must enter a price.
    /// </summary>
    public static NoReceiptRefundForm AddFree(NoReceiptRefundForm f, string defaultName) => f with
    {
        Lines = f.Lines.Concat(new[] { new NoReceiptLine("l" + f.NextKey.ToString(CultureInfo.InvariantCulture), defaultName, "1", "") }).ToList(),
        NextKey = f.NextKey + 1, Error = null
    };

    /// <summary>
    /// The length caps count UTF-16 units, not code points.
    /// </summary>
    public static NoReceiptRefundForm SetQty(NoReceiptRefundForm f, string key, string text)
        => Edit(f, key, l => l with { QtyText = Cut(text, 12) });

    public static NoReceiptRefundForm SetPrice(NoReceiptRefundForm f, string key, string text)
        => Edit(f, key, l => l with { PriceText = Cut(text, 16) });

    public static NoReceiptRefundForm SetName(NoReceiptRefundForm f, string key, string text)
        => Edit(f, key, l => l with { Name = Cut(text, NameMax) });

    /// <summary>
    /// Removing a missing key leaves the lines unchanged but still clears the error.
    /// </summary>
    public static NoReceiptRefundForm Remove(NoReceiptRefundForm f, string key) => f with
    {
        Lines = f.Lines.Where(l => l.Key != key).ToList(), Error = null
    };

    static string Cut(string? s, int n) => s == null ? "" : (s.Length <= n ? s : s.Substring(0, n));

    /// <summary>
    /// Every line with a matching key is edited, and the error is cleared.
    /// </summary>
    static NoReceiptRefundForm Edit(NoReceiptRefundForm f, string key, Func<NoReceiptLine, NoReceiptLine> edit) => f with
    {
        Lines = f.Lines.Select(l => l.Key == key ? edit(l) : l).ToList(), Error = null
    };
}

public sealed record RefundNoReceiptUi(NoReceiptRefundForm Form = null, string Done = null, string Warning = null);
