/*
 * Builds a SKU picker model from a menu card's optionAxes and variants JSON, or from scanned
 * product mirrors. From that one PosSkuItem it derives the live variants, the picker rows and
 * their groups, and lookups by code. LiveVariants is the shared filter and sort that HasMatrix,
 * Choices, ByCode and TapMode all call, so they agree on which variants count and in what order.
 * Switching a line to another variant happens on two copies: ChangeLineSku edits the typed
 * TicketLine list and RewriteCanonSku edits the canon JSON items. Each touches only the matching
 * lineId and returns a new collection; every method is static and keeps no state.
 */
#pragma warning disable CA1308
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>
/// SKU 选择表的内核：从卡（card.optionAxes + card.variants，见 FromCard）或扫码镜像（FromMirrors）
/// 构造模型，列出在售变体、按码匹配变体，并把一行改成另一个变体（回填 variantId + itemPrice，
/// 按 lineId 定点重写 canon 的 items）。纯函数，无时钟。
/// </summary>
public static class PosSkuPick
{
    /// <summary>
    /// Id under which PosSkuPickCommands registers its rule and reports command state.
    /// </summary>
    public const string CommandId = "skuPick";

    /// (text, translations) 签名在这里柯里化。
    public static Func<string, IReadOnlyDictionary<string, string>?, string> Tr(string locale)
    {
        // locale 可能是 "zh-CN"。先整串精确、再「zh-CN ⊂ zh」基语言，都没有才原文。
        var l = (locale ?? "").Trim().ToLowerInvariant();
        // The base language is the part before the first '-' or '_', so "zh-CN" gives "zh". A
        // locale with no separator gives the whole string, so both lookups hit the same key, and a
        // null locale becomes "".
        var b = l.Split('-', '_')[0];
        return (text, tr) =>
        {
            // Without a translation map the source text is used as is; blank translations are
            // skipped as well, so an empty entry never replaces the text.
            if (tr == null) return text;
            return tr.TryGetValue(l, out var e) && !string.IsNullOrWhiteSpace(e) ? e
                : tr.TryGetValue(b, out var c) && !string.IsNullOrWhiteSpace(c) ? c
                : text;
        };
    }

    /// <summary>
    /// A variant is live unless it is null, has a blank id, or has status exactly "archived"; a
    /// null status counts as live.
    /// </summary>
    static bool IsLive(PosSkuVariant v) => v != null && !string.IsNullOrWhiteSpace(v.Id) && v.Status != "archived";

    /// 在售变体。position 有限就按它，没有就按数组下标；同序时按数组下标。
    public static IReadOnlyList<PosSkuVariant> LiveVariants(PosSkuItem item)
    {
        // Each live variant keeps its original array index, which serves as a fallback sort key
        // and as the tie-breaker.
        var rows = (item?.Variants ?? Array.Empty<PosSkuVariant>()).Select((v, i) => (v, i))
            .Where(x => IsLive(x.v)).ToList();
        rows.Sort((a, b) =>
        {
            // For variants [position 5, no position, position 0.5] the keys are 5, 1 and 0.5, so
            // they sort as third, second, first.
            double Key((PosSkuVariant v, int i) x) => x.v.Position is { } p && double.IsFinite(p) ? p : x.i;
            var d = Key(a).CompareTo(Key(b));
            // List.Sort is not stable, so equal keys are ordered by array index to keep the result
            // deterministic.
            return d == 0 ? a.i.CompareTo(b.i) : d;
        });
        var list = new List<PosSkuVariant>();
        list.AddRange(rows.Select(x => x.v));
        return list.AsReadOnly();
    }

    /// 有在售变体才有选择表。
    public static bool HasMatrix(PosSkuItem item) => LiveVariants(item).Count > 0;

    /// 选择表的行。两轴及以上时第一轴作分组，其余轴拼成标签。priceOf 为 null 时价格为 0。
    public static IReadOnlyList<PosSkuChoice> Choices(PosSkuItem item, Func<string, IReadOnlyDictionary<string, string>?, string> tr, Func<PosSkuVariant, double>? priceOf = null)
    {
        var axes = item?.Axes ?? Array.Empty<PosSkuAxis>();
        var list = new List<PosSkuChoice>();
        list.AddRange(LiveVariants(item).Select((v, n) =>
        {
            var parts = new List<string>();
            string? swatch = null;
            for (var k = 0; k < axes.Count; k++)
            {
                var ax = axes[k];
                // OptionValueIds 可能比轴数短，越界按缺值处理。
                var id = v.OptionValueIds is { } ids && k < ids.Count ? ids[k] : null;
                // An id that matches no value on this axis is treated like a missing id and adds
                // an empty part, so parts stay aligned one-to-one with axes.
                var value = id == null ? null : ax.Values.FirstOrDefault(x => x.Id == id);
                if (value == null) { parts.Add(""); continue; }
                parts.Add(tr(value.Value, value.ValueTranslations).Trim());
                // The swatch comes from the first axis, in axis order, whose chosen value has a
                // SwatchHex.
                if (swatch == null && !string.IsNullOrEmpty(value.SwatchHex)) swatch = value.SwatchHex;
            }
            var labels = parts.Where(p => p.Length > 0).ToList();
            var sku = v.Sku?.Trim();
            var code = sku != null && sku.Length > 0 ? sku : null;
            // The label joins the non-empty axis labels with " / ". Without any, it falls back to
            // the trimmed SKU, then to a 1-based position in live order such as "#3".
            var joined = labels.Count > 0 ? string.Join(" / ", labels) : (code ?? $"#{n + 1}");
            // Grouping needs two or more axes and a label on the first; for example Color=Red and
            // Size=M gives group "Red" and row label "M".
            var hasGroup = axes.Count >= 2 && parts[0].Length > 0;
            var rest = hasGroup ? string.Join(" / ", parts.Skip(1).Where(p => p.Length > 0)) : "";
            // If every axis after the first is empty, the row label repeats the group text;
            // without grouping the row label is the full joined label.
            return new PosSkuChoice(v.Id, joined, hasGroup ? parts[0] : null,
                hasGroup ? (rest.Length > 0 ? rest : parts[0]) : joined, swatch,
                code, priceOf != null ? priceOf(v) : 0);
        }));
        return list.AsReadOnly();
    }

    /// 按分组标题分桶，保留出现顺序。
    public static IReadOnlyList<PosSkuGroup> Groups(IReadOnlyList<PosSkuChoice> choices)
    {
        var order = new List<string>();
        var byTitle = new Dictionary<string, (string?, List<PosSkuChoice>)>(StringComparer.Ordinal);
        foreach (var c in choices)
        {
            // Null groups are bucketed under "", while the stored title keeps the first choice's
            // own Group value.
            var key = c.Group ?? "";
            // A title is added to order only the first time it is seen, so groups come out in the
            // order their first choice appears.
            if (!byTitle.TryGetValue(key, out var g)) { g = (c.Group, new List<PosSkuChoice>()); byTitle[key] = g; order.Add(key); }
            // The tuple is a copy, but Item2 refers to the same List that is stored in the
            // dictionary, so this add is kept.
            g.Item2.Add(c);
        }
        var list = new List<PosSkuGroup>();
        list.AddRange(order.Select(k => new PosSkuGroup(byTitle[k].Item1, byTitle[k].Item2)));
        return list.AsReadOnly();
    }

    /// 用一个在售变体自己的条码或 SKU 找到它。
    public static PosSkuVariant? ByCode(PosSkuItem item, string? code)
    {
        // A null or blank code matches nothing, so it never matches variants whose codes are
        // empty.
        var key = code?.Trim() ?? "";
        if (key.Length == 0) return null;
        // A barcode hit on any live variant beats a SKU hit on an earlier one; within each pass
        // the first match in LiveVariants order wins.
        var vs = LiveVariants(item);
        // 先比变体自己的条码，再比 SKU。
        return vs.FirstOrDefault(v => v.Barcode?.Trim() == key || (v.Barcodes ?? Array.Empty<string>()).Any(b => b?.Trim() == key))
            ?? vs.FirstOrDefault(v => v.Sku?.Trim() == key);
    }

    /// 点选时的分流：只有一个在售变体直接选，多个弹选择表，没有则不处理。
    public static PosSkuTapMode TapMode(PosSkuItem item, bool pickOnTap, bool requireSku = false)
    {
        // With neither flag set, a tap never opens the picker, however many variants exist.
        if (!pickOnTap && !requireSku) return PosSkuTapMode.None;
        return LiveVariants(item).Count switch { 1 => PosSkuTapMode.Single, 0 => PosSkuTapMode.None, _ => PosSkuTapMode.Picker };
    }

    /// 可改档位的行：未锁定、非附属行、未取消或拒绝、没有标记码、非称重。
    public static bool LineEditable(TicketLine? line, bool locked = false, bool egaisMark = false)
        => line != null && !locked && !line.IsCompanion
           && line.WorkflowStatus is not ("cancelled" or "rejected")
           && line.MarkingCode == null && !egaisMark && !line.SoldByWeight;

    /// 定点仿射：只改 lineId 那一行的 variantId+itemPrice。
    public static IReadOnlyList<TicketLine> ChangeLineSku(IReadOnlyList<TicketLine> lines, string lineId, string variantId, string? label, double price)
    {
        var list = new List<TicketLine>();
        list.AddRange(lines.Select(l =>
        {
            // Other lines, and the target line when it already has this variant, are returned as
            // the same instance. Reselecting the current variant therefore leaves its price
            // unchanged too.
            if (l.LineId != lineId || l.VariantId == variantId) return l;
            // 旧 variantId 的 OptionNames 条目丢掉再填新条目，否则同一个选择会出现两次。
            var names = l.OptionNames.Where(kv => l.VariantId == null || kv.Key != l.VariantId)
                                     .ToDictionary(kv => kv.Key, kv => kv.Value);
            // A blank label only removes the old entry and adds none for the new variant.
            if (!string.IsNullOrWhiteSpace(label)) names[variantId] = label!;
            return l with { VariantId = variantId, ItemPrice = price, OptionNames = names };
        }));
        return list.AsReadOnly();
    }

    /// 在 canon 的 items 上定点仿射出改了档位的一行：
    ///  variantId: 新档位；
    ///  itemPrice: price；
    ///  totalPrice: round2((price + unitExtras) × qty) 减去该行折扣。
    /// 没有这一行或该行已取消/拒绝 → null。
    public static JsonArray? RewriteCanonSku(JsonObject canon, string lineId, string variantId,
        double price, double unitExtras)
    {
        // A missing or non-array items node returns null, the same as not finding the line.
        if (canon["items"] is not JsonArray items) return null;
        var arr = new JsonArray();
        var hit = false;
        foreach (var node in items)
        {
            // Only the first object with this lineId is rewritten; later objects with the same id
            // are copied unchanged.
            if (!hit && node is JsonObject o && o["lineId"]?.GetValue<string>() == lineId)
            {
                var ws = o["workflowStatus"]?.GetValue<string>();
                // A cancelled or rejected target aborts the whole rewrite instead of skipping that
                // line.
                if (ws is "cancelled" or "rejected") return null;
                // A JsonNode can have only one parent, so the line is cloned rather than moved
                // into the new array; this also leaves canon unmodified.
                var o2 = (JsonObject)o.DeepClone();
                // A missing or non-numeric quantity counts as 1.
                var qty = Num(o["quantity"]) ?? 1;
                o2["variantId"] = variantId;
                o2["itemPrice"] = price;
                var gross = (price + unitExtras) * qty;
                // The discount is read from the original line's lineDiscount and applied against
                // the new gross.
                var net = gross - TicketLine.LineDiscountOf(o["lineDiscount"] as JsonObject, gross);
                // Example: price 3.5, extras 0.25 and qty 3 give a gross of 11.25. If the discount
                // comes to 1.125, net is 10.125, which rounds half away from zero to 10.13.
                o2["totalPrice"] = Math.Round(net * 100, MidpointRounding.AwayFromZero) / 100;
                arr.Add(o2);
                hit = true;
                continue;
            }
            // Untouched nodes are also cloned, because they still belong to the source array.
            arr.Add(node?.DeepClone());
        }
        return hit ? arr : null;
    }

    // ---------- 从卡构造模型

    public static string CardKey(string ownerId, string itemId) => $"users/{ownerId}/menu-items/{itemId}.menu-item.json";

    /// 只读卡的 optionAxes / variants。
    public static PosSkuItem FromCard(JsonObject? card)
    {
        // A null card gives PosSkuItem.Empty.
        if (card == null) return PosSkuItem.Empty;
        var axes = new List<PosSkuAxis>();
        if (card["optionAxes"] is JsonArray ax)
            foreach (var n in ax) if (n is JsonObject ao)
            {
                var values = new List<PosSkuAxisValue>();
                if (ao["values"] is JsonArray av)
                    foreach (var v in av) if (v is JsonObject vo)
                        if (Str(vo["id"]) is { } vid)
                            values.Add(new PosSkuAxisValue(vid, Str(vo["value"]) ?? "", Map(vo["valueTranslations"]), Str(vo["swatchHex"])));
                // Values without a string id are dropped. A missing axis id or name becomes "", so
                // axis positions still line up with each variant's optionValueIds.
                axes.Add(new PosSkuAxis(Str(ao["id"]) ?? "", Str(ao["name"]) ?? "", values));
            }
        var variants = new List<PosSkuVariant>();
        // Variants without an id are skipped; any other field that is absent or of the wrong JSON
        // type is left null.
        if (card["variants"] is JsonArray va)
            foreach (var n in va) if (n is JsonObject vo)
                if (Str(vo["id"]) is { } vid)
                    variants.Add(new PosSkuVariant(vid, Strs(vo["optionValueIds"]), Str(vo["sku"]), Str(vo["barcode"]),
                        Strs(vo["barcodes"]), Num(vo["price"]), Str(vo["status"]), Num(vo["position"])));
        return new PosSkuItem(axes, variants);
    }

    /// 从扫码镜像还原模型：未归档且有 VariantId 的镜像各成一个变体，
    /// 名字里的选项标签按 " / " 拆开，第 i 段成为第 i 根轴的取值。
    public static PosSkuItem FromMirrors(string itemName, IReadOnlyList<ScanProduct> mirrors)
    {
        // A null Archived counts as not archived.
        var rows = (mirrors ?? Array.Empty<ScanProduct>())
            .Where(m => !m.Archived.GetValueOrDefault() && !string.IsNullOrWhiteSpace(m.VariantId)).ToList();
        // A null option label becomes a single empty part.
        var parts = rows.Select(m => (BarcodeIndex.VariantOptionLabel(m.Name, itemName) ?? "")
            .Split(" / ").Select(p => p.Trim()).ToList()).ToList();
        // The axis count is the longest part list among mirrors with at least one non-empty part.
        // Labels "Red / M" and "Blue" give 2 axes; all-empty labels give 0.
        var axisCount = parts.Count == 0 ? 0 : parts.Max(p => p.Count(x => x.Length > 0) > 0 ? p.Count : 0);
        var axes = new List<PosSkuAxis>();
        for (var i = 0; i < axisCount; i++)
        {
            // Values are unique by text per axis, in first-seen order. Their ids "m{i}:{text}" let
            // the variant ids below refer to them directly.
            var seen = new List<PosSkuAxisValue>();
            foreach (var p in parts)
                if (i < p.Count && p[i].Length > 0 && seen.All(v => v.Value != p[i]))
                    seen.Add(new PosSkuAxisValue($"m{i}:{p[i]}", p[i]));
            axes.Add(new PosSkuAxis($"m{i}", "", seen));
        }
        var variants = rows.Select((m, k) =>
        {
            var vid = m.VariantId!;
            var ids = new List<string>();
            // An unlabeled position gets "", which matches no axis value id, so Choices treats it
            // as missing.
            ids.AddRange(Enumerable.Range(0, axisCount).Select(i => i < parts[k].Count && parts[k][i].Length > 0 ? $"m{i}:{parts[k][i]}" : ""));
            // 变体价取 CatalogPrice.SkuLinePrice(m)，而不是镜像的合计价。
            return new PosSkuVariant(vid, ids.AsReadOnly(), null, m.Barcode, BarcodeIndex.ProductBarcodes(m),
                CatalogPrice.SkuLinePrice(m), null, null);
        }).ToList();
        return new PosSkuItem(axes, variants);
    }

    /// 选择表一行的价：该变体镜像的线价，没有就取变体自己的价，都没有为 0。
    public static double StockOf(PosSkuVariant variant, IReadOnlyList<ScanProduct>? mirrors = null)
        => LinePrice(mirrors?.FirstOrDefault(m => m.VariantId == variant.Id), variant, 0);

    /// 一行选择表的线价：先取镜像的线价，没有就取变体自己的有效 Price，再兜底主价。
    public static double LinePrice(ScanProduct? mirror, PosSkuVariant? variant, double basePrice)
        => CatalogPrice.SkuLinePrice(mirror) ?? (variant?.Price is { } p && double.IsFinite(p) && p >= 0 ? p : basePrice);

    // JSON 读取小工具。
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
    /// <summary>
    /// Only JSON number values count, so numeric strings give null; the raw JSON text is parsed,
    /// and non-finite results are rejected.
    /// </summary>
    static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
    static IReadOnlyList<string>? Strs(JsonNode? n)
    {
        if (n is not JsonArray a) return null;
        var list = new List<string>();
        // Non-string elements become "" rather than being dropped, keeping indices aligned with
        // axes.
        list.AddRange(a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : ""));
        IReadOnlyList<string> result = new List<string>(list);
        return result;
    }
    static IReadOnlyDictionary<string, string>? Map(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are lowercased to match Tr's lowercased lookups. Blank values are skipped, and if
        // two keys differ only in case, the later one wins.
        foreach (var (k, v) in o) if (Str(v) is { } s) d[k.ToLowerInvariant()] = s;
        return d.Count > 0 ? d : null;
    }
}
