using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// IMEI/seri farkındalığı için saf fonksiyonlar: seri doğrulama, seri eksik satırların
/// tespiti, seri iliştirme ve satır bölme, garanti tarihi hesabı ve seriyle satış araması.
/// </summary>
public static class PosSerial
{
    /// <summary>Seri yakalama komutunun kimliği.</summary>
    public const string CommandId = "serialCapture";

    /// <summary>Seri en çok 64 karakter.</summary>
    public const int SerialMaxLen = 64;

    /// <summary>Garanti ay üst sınırı.</summary>
    public const int WarrantyMaxMonths = 120;

    /// <summary>
    /// Ürünün <c>serialTracking</c> kaydı. <c>null</c> → ürün seri izlemez.
    /// </summary>
    public static SerialTracking TrackingOf(JsonObject? item)
    {
        // Returns Sanitize's result directly, so an item without a usable serialTracking object
        // yields null.
        return Sanitize(item?["serialTracking"]);
    }

    /// <summary>
    /// JSON'daki <c>serialTracking</c> alanını <see cref="SerialTracking"/> kaydına çevirir.
    /// Nesne değilse ya da <c>kind</c> "imei"/"serial" değilse <c>null</c>. <c>warrantyMonths</c>
    /// yuvarlanır ve <see cref="WarrantyMaxMonths"/> ile sınırlanır.
    /// </summary>
    public static SerialTracking? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o)
        {
            return null;
        }

        // Kind must be exactly lowercase "imei" or "serial"; any other value or non-string drops
        // tracking entirely.
        string? kind = o["kind"] is JsonValue kv && kv.TryGetValue<string>(out var k) ? k : null;
        if (kind != "imei" && kind != "serial")
        {
            return null;
        }

        int? warranty = null;
        // Accepts a JSON number or a numeric string parsed with invariant culture, so "12" and 12
        // behave the same.
        if (o["warrantyMonths"] is JsonValue wv)
        {
            double w = double.NaN;
            if (wv.TryGetValue<double>(out var num))
            {
                w = num;
            }
            else if (wv.TryGetValue<string>(out var s) &&
                     double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                w = parsed;
            }

            // Rounds half away from zero, e.g. 11.5 becomes 12; NaN or infinity becomes 0, and 0
            // or negative leaves warranty null.
            int rounded = double.IsFinite(w) ? (int)Math.Round(w, MidpointRounding.AwayFromZero) : 0;
            if (rounded > 0)
            {
                // Caps long warranties, e.g. 200 months becomes 120.
                warranty = Math.Min(rounded, WarrantyMaxMonths);
            }
        }

        // Only a JSON boolean true counts; the string "true" or a missing field leaves the line
        // optional.
        bool required = (o["required"] as JsonValue)?.TryGetValue<bool>(out var r) == true && r;
        return new SerialTracking(kind, required, warranty);
    }

    /// <summary>Karşılaştırma anahtarı: boşluk/ayraçları at, büyük harfe çevir.</summary>
    public static string Key(string? raw)
    {
        // Strips whitespace, hyphen, en and em dash, underscore, dot, colon and slash, e.g. "ab-12
        // 34" gives "AB1234"; null gives an empty key.
        return Regex.Replace(raw ?? "", "[\\s\\-–—_.:/]+", "").ToUpperInvariant();
    }

    /// <summary>IMEI doğrulama: tam 15 rakam + Luhn toplamı.</summary>
    public static bool IsValidImei(string raw)
    {
        if (!Regex.IsMatch(raw, @"^\d{15}$"))
        {
            return false;
        }

        int sum = 0;
        // Luhn over all 15 digits with the check digit last; digits at odd zero-based indexes are
        // doubled.
        for (int i = 0; i < 15; i++)
        {
            int d = raw[i] - '0';
            if (i % 2 == 1)
            {
                d *= 2; // i = 1,3,5… (1-tabanlı çiftler)
                // A doubled digit above 9 has its digits summed, e.g. 7 doubles to 14 and counts
                // as 5.
                if (d > 9)
                {
                    d -= 9;
                }
            }

            sum += d;
        }

        return sum % 10 == 0;
    }

    /// <summary>
    /// Okunan seriyi doğrular. <paramref name="kind"/><c>=="imei"</c> ise baştaki "IMEI:" etiketi
    /// ve ayraçlar atılır; tam 15 rakam ve Luhn şartı aranır. Aksi hâlde boşluklar sadeleştirilir,
    /// en çok <see cref="SerialMaxLen"/> karakter kabul edilir.
    /// </summary>
    public static SerialCheck Check(string? raw, string kind)
    {
        if (kind == "imei")
        {
            // Drops a leading "imei" label in any case, with an optional ':' or '#', only at the
            // start of the input.
            string withoutPrefix = Regex.Replace(
                raw ?? "",
                @"^\s*imei\s*[:#]?\s*",
                "",
                RegexOptions.IgnoreCase);
            // Only whitespace, hyphen and dot are removed here; a slash or underscore stays and
            // fails the format check.
            string s = Regex.Replace(withoutPrefix, @"[\s\-.]", "");
            if (s.Length == 0)
            {
                return new SerialCheck(false, null, "empty");
            }

            // Format is checked separately from the checksum so the caller gets a distinct reason
            // code for each.
            if (!Regex.IsMatch(s, @"^\d{15}$"))
            {
                return new SerialCheck(false, null, "imeiFormat");
            }

            if (!IsValidImei(s))
            {
                return new SerialCheck(false, null, "imeiChecksum");
            }

            return new SerialCheck(true, s, null);
        }
        else
        {
            // Runs of whitespace collapse to one space before the length check, e.g. "  AB   12 "
            // becomes "AB 12" with length 5.
            string single = Regex.Replace((raw ?? "").Trim(), @"\s+", " ");
            if (single.Length == 0)
            {
                return new SerialCheck(false, null, "empty");
            }

            if (single.Length > SerialMaxLen)
            {
                return new SerialCheck(false, null, "tooLong");
            }

            return new SerialCheck(true, single, null);
        }
    }

    /// <summary>
    /// Seriye ihtiyaç var mı? — serili ürünün satırı + (seri yok YA DA miktar &gt; 1).
    /// <c>tracking == null</c> → her zaman <c>false</c>.
    /// </summary>
    public static bool LineNeedsSerial(TicketLine line, SerialTracking? tracking)
    {
        // A line above quantity 1 still needs a serial even if it has one, because a serial covers
        // a single unit.
        return tracking != null && (string.IsNullOrWhiteSpace(line.SerialNumber) || line.Quantity > 1.0);
    }

    /// <summary>İptal/ret edilmiş satırlar ve eşlik eden satırlar aktif sayılmaz.</summary>
    public static bool IsActive(TicketLine l)
    {
        string status = l.WorkflowStatus;
        // Companion lines never carry a serial of their own, whatever their status.
        return status != "cancelled" && status != "rejected" && !l.IsCompanion;
    }

    /// <summary>
    /// Lists active tracked lines still needing a serial, in input order, with each line's required
    /// flag.
    /// </summary>
    public static IReadOnlyList<MissingSerial> Missing(
        IReadOnlyList<TicketLine> lines,
        Func<TicketLine, SerialTracking?> trackingOf,
        Func<TicketLine, bool>? isActive = null)
    {
        var active = isActive ?? IsActive;
        var result = new List<MissingSerial>();
        foreach (var l in lines)
        {
            if (!active(l))
            {
                continue;
            }

            var tracking = trackingOf(l);
            if (LineNeedsSerial(l, tracking))
            {
                // Tracking is non-null here because LineNeedsSerial returned true only for tracked
                // lines.
                result.Add(new MissingSerial(l.LineId, tracking!.Required));
            }
        }

        return result;
    }

    /// <summary>
    /// Seri iliştirme — seri boşsa satırın <c>serialNumber</c> alanı temizlenir.
    /// Miktar ≤ 1: satır 1 adet olur ve seriyi alır. Miktar &gt; 1: seri YALNIZCA
    /// 1 adetlik satıra girer — kalan miktar yeni satıra ayrılır.
    /// </summary>
    public static IReadOnlyList<TicketLine> Apply(
        IReadOnlyList<TicketLine> lines,
        string lineId,
        string? serial,
        Func<string> newLineId)
    {
        // An unknown lineId returns an unchanged copy, never the caller's list.
        var idx = lines.ToList().FindIndex(l => l.LineId == lineId);
        if (idx < 0)
        {
            return lines.ToArray();
        }

        var original = lines[idx];
        var result = lines.ToList();

        // Null or empty serial only clears the serial; quantity and discount stay as they are.
        if (string.IsNullOrEmpty(serial))
        {
            result[idx] = original with { SerialNumber = null };
            return result;
        }

        // Zero or negative quantity is treated as 1, so the line is reset to quantity 1.
        double qty = original.Quantity > 0 ? original.Quantity : 1;
        if (qty <= 1.0)
        {
            result[idx] = original with { Quantity = 1, SerialNumber = serial };
            return result;
        }

        // Split: bu satır 1 adetlik + kalan (qty−1) yeni satır. Kalan satır yeni lineId alır;
        // seri, eklenme/ateşlenme zamanı ve mutfak kilidi taşınmaz, iskonto orantılı bölünür.
        var (restDisc, remaining) = SplitDiscount(original.LineDiscount, qty);
        // The first element of SplitDiscount is the one-unit share and goes to the serialized
        // line.
        result[idx] = original with { Quantity = 1, SerialNumber = serial, LineDiscount = restDisc };
        var rest = original with
        {
            LineId = newLineId(),
            Quantity = Math.Round((qty - 1.0) * 1000.0, MidpointRounding.AwayFromZero) / 1000.0,
            SerialNumber = null,
            AddedAt = null,
            KitchenLocked = false,
            FiredAt = null,
            LineDiscount = remaining,
        };
        // The remainder goes right after the original so line order is preserved; newLineId is
        // called only on a split.
        result.Insert(idx + 1, rest);
        return result;
    }

    /// <summary>
    /// Bu seri fişte BAŞKA aktif satırda mı? Varsa o satırın lineId'si, yoksa <c>null</c>.
    /// <paramref name="isActive"/> verilmezse <see cref="IsActive"/>.
    /// </summary>
    public static string? TakenInTicket(
        IReadOnlyList<TicketLine> lines,
        string lineId,
        string serial,
        Func<TicketLine, bool>? isActive = null)
    {
        var active = isActive ?? IsActive;
        string key = Key(serial);
        // An empty key never matches, so lines without serials are not reported as duplicates.
        if (key.Length == 0)
        {
            return null;
        }

        // Comparison uses Key, so "AB-12" and "ab12" count as the same serial; the target line
        // itself is skipped.
        return lines.FirstOrDefault(l => l.LineId != lineId && active(l) && Key(l.SerialNumber) == key)?.LineId;
    }

    /// <summary>
    /// Serili okuma hangi satıra gider? Seçili satır serili ve aktifse o; değilse serisi eksik
    /// ilk satır; o da yoksa ilk serili satır. Serili aktif satır yoksa <c>null</c>.
    /// </summary>
    public static string? TargetLine(
        IReadOnlyList<TicketLine> lines,
        string? selectedLineId,
        Func<TicketLine, SerialTracking?> trackingOf,
        Func<TicketLine, bool>? isActive = null)
    {
        var active = isActive ?? IsActive;
        var candidates = lines.Where(l => active(l) && trackingOf(l) != null).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // A selected line counts only if it is active and tracked.
        if (selectedLineId != null && candidates.FirstOrDefault(l => l.LineId == selectedLineId) is { } selected)
        {
            return selected.LineId;
        }

        // Candidates are already filtered, so Missing gets an always-true activity check.
        return Missing(candidates, trackingOf, _ => true).FirstOrDefault()?.LineId ?? candidates[0].LineId;
    }

    /// <summary>
    /// Canon JSON'daki <c>items</c> dizisini yeniden yazar: yalnız hedef <c>lineId</c> satırındaki
    /// <c>serialNumber</c> değişir (miktar &gt; 1 ise satır 1 adetlik + kalan olarak bölünür);
    /// diğer alanlar olduğu gibi taşınır. <c>items</c> yoksa, hedef bulunamazsa ya da hedef
    /// iptal/ret edilmişse <c>null</c>.
    /// </summary>
    public static JsonArray? RewriteCanon(JsonObject canon, string lineId, string? serial, string restLineId)
    {
        if (canon["items"] is not JsonArray canonItems)
        {
            return null;
        }

        var next = new JsonArray();
        bool replaced = false;
        foreach (var node in canonItems)
        {
            // Only the first item with the matching lineId is rewritten; later duplicates are
            // copied unchanged.
            if (!replaced &&
                node is JsonObject so &&
                so["lineId"] is JsonValue idv &&
                idv.TryGetValue<string>(out var lid) &&
                lid == lineId)
            {
                if (
                    so["workflowStatus"] is JsonValue statusV &&
                    statusV.TryGetValue<string>(out var status) &&
                    (status == "cancelled" || status == "rejected")
                )
                {
                    // A cancelled or rejected target aborts the whole rewrite.
                    return null;
                }

                // Nodes are cloned because a System.Text.Json node can belong to only one parent;
                // adding the original to the new array would throw.
                var clone = (JsonObject)so.DeepClone();
                replaced = true;
                if (string.IsNullOrEmpty(serial))
                {
                    clone.Remove("serialNumber");
                    next.Add(clone);
                    continue;
                }

                // Missing or non-positive quantity counts as 1; missing totalPrice counts as 0.
                double qty = so["quantity"] is JsonValue qv && qv.TryGetValue<double>(out var q) && q > 0 ? q : 1.0;
                double total = so["totalPrice"] is JsonValue tv && tv.TryGetValue<double>(out var t) ? t : 0;
                clone["serialNumber"] = serial;
                if (qty <= 1.0)
                {
                    next.Add(clone);
                    continue;
                }

                // Unit price is rounded to cents and the rest gets the remainder, e.g. total 100
                // at quantity 3 gives 33.33 and 66.67.
                double one = Math.Round(total / qty * 100.0, MidpointRounding.AwayFromZero) / 100.0;
                clone["quantity"] = 1.0;
                clone["totalPrice"] = one;
                var (discOne, discRest) = SplitDiscount(so["lineDiscount"] as JsonObject, qty);
                // lineDiscount is written only when the source had a lineDiscount object.
                if (discOne != null)
                {
                    clone["lineDiscount"] = discOne;
                }

                // Kalan yarı: seri, revizyon, kilit ve zaman alanları taşınmaz.
                var rest = (JsonObject)so.DeepClone();
                if (discRest != null)
                {
                    rest["lineDiscount"] = discRest;
                }

                rest.Remove("serialNumber");
                rest.Remove("lineRev");
                rest.Remove("locked");
                rest.Remove("firedAt");
                rest.Remove("addedAt");
                rest["lineId"] = restLineId;
                rest["quantity"] = Math.Round((qty - 1.0) * 1000.0, MidpointRounding.AwayFromZero) / 1000.0;
                rest["totalPrice"] = Math.Round((total - one) * 100.0, MidpointRounding.AwayFromZero) / 100.0;
                next.Add(clone);
                next.Add(rest);
                continue;
            }

            next.Add(node?.DeepClone());
        }

        // Null when no item had the target lineId.
        return replaced ? next : null;
    }

    /// <summary>
    /// Split'te iskonto dağılımı: <c>pct</c> iskontosu iki yarıda aynen kalır; <c>amount</c>
    /// iskontosu miktara göre bölünür, yuvarlama artığı kalan yarıya düşer.
    /// </summary>
    public static (JsonObject? One, JsonObject? Remaining) SplitDiscount(JsonObject? d, double qty)
    {
        if (d == null)
        {
            return (null, null);
        }

        var one = (JsonObject)d.DeepClone();
        var rest = (JsonObject)d.DeepClone();
        // A numeric pct applies per unit, so both halves keep it unchanged.
        if (Number(d["pct"]) is null)
        {
            if (!(Number(d["amount"]) is double amt))
            {
                // Without a numeric pct or amount, both halves get unchanged copies.
                return (one, rest);
            }

            if (qty > 1.0)
            {
                // The amount is split by unit and the remainder absorbs rounding, e.g. 10 over
                // quantity 3 gives 3.33 and 6.67.
                double a = Math.Round(amt / qty * 100.0, MidpointRounding.AwayFromZero) / 100.0;
                one["amount"] = a;
                rest["amount"] = Math.Round((amt - a) * 100.0, MidpointRounding.AwayFromZero) / 100.0;
            }
        }

        return (one, rest);
    }

    /// <summary>
    /// Only JSON numbers count; numeric strings are ignored here, unlike warrantyMonths, and
    /// non-finite values are dropped.
    /// </summary>
    private static double? Number(JsonNode? n)
    {
        return n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
               double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
               double.IsFinite(x)
            ? x
            : null;
    }

    /// <summary>
    /// Garanti sonu (YYYY-MM-DD) — satış anı + <paramref name="months"/> ay; hesap
    /// <see cref="Receipts.WarrantyUntil"/>'de.
    /// </summary>
    public static string? WarrantyUntil(DateTime issuedLocal, int? months)
    {
        return Receipts.WarrantyUntil(issuedLocal, months);
    }

    /// <summary>
    /// Garanti durumu — <c>"active"|"expired"|"none"</c>. <paramref name="nowLocal"/> yerel saat.
    /// <c>until</c> null ya da biçimi bozuksa → <c>"none"</c>.
    /// </summary>
    public static string WarrantyState(string? until, DateTime nowLocal)
    {
        // Only the shape is checked, so an impossible month such as 13 still passes.
        if (until == null || !Regex.IsMatch(until, @"^\d{4}-\d{2}-\d{2}$"))
        {
            return "none";
        }

        string today = nowLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Gün sonu dahil (ordinal yarar: format şekli /^\d{4}-\d{2}-\d{2}$/'la doğrulandı).
        return string.CompareOrdinal(today, until) > 0 ? "expired" : "active";
    }

    /// <summary>
    /// "YYYY-MM-DD" → "DD.MM.YYYY" — yalnız gösterim. Şekil uymazsa <c>""</c>.
    /// </summary>
    public static string FormatDate(string? ymd)
    {
        var m = ymd != null ? Regex.Match(ymd, @"^(\d{4})-(\d{2})-(\d{2})$") : null;
        return m is { Success: true }
            ? $"{m.Groups[3]}.{m.Groups[2]}.{m.Groups[1]}"
            : "";
    }

    /// <summary>
    /// Tam eşleşme → <c>"exact"</c>; sorgu en az 5 karakterse ve serinin sonuysa → <c>"suffix"</c>.
    /// Seri boşsa ya da sorgu 4 karakterden kısaysa <c>null</c>.
    /// </summary>
    public static string? MatchesQuery(string? serial, string? query)
    {
        string s = Key(serial);
        string q = Key(query);
        // A 4-character query can match only exactly; a suffix match needs at least 5 characters.
        if (s.Length == 0 || q.Length < 4)
        {
            return null;
        }

        if (s == q)
        {
            return "exact";
        }

        return q.Length >= 5 && s.EndsWith(q, StringComparison.Ordinal) ? "suffix" : null;
    }

    /// <summary>
    /// Seri araması: iade olmayan fişlerde seri sorguyla eşleşen kalemleri toplar;
    /// <c>exactOnly: true</c> yalnız tam eşleşmeleri alır. Kalan miktar (<paramref name="remaining"/>)
    /// sıfırsa kalem iade edilmiş sayılır.
    /// </summary>
    public static IReadOnlyList<SerialSale> FindSales(
        IReadOnlyList<SerialReceipt> receipts,
        string? query,
        Func<SerialReceipt, IReadOnlyDictionary<int, double>> remaining,
        bool exactOnly = false,
        DateTime? nowLocal = null)
    {
        // The clock is read once so every match in one search uses the same warranty cutoff.
        DateTime now = nowLocal ?? DateTime.Now;
        var sales = new List<SerialSale>();
        foreach (var r in receipts)
        {
            if (r.Type == "refund")
            {
                continue;
            }

            IReadOnlyDictionary<int, double>? rem = null;
            foreach (var it in r.Items)
            {
                string? m = MatchesQuery(it.SerialNumber, query);
                if (m == null)
                {
                    continue;
                }

                if (exactOnly && m != "exact")
                {
                    continue;
                }

                // Remaining quantities are computed at most once per receipt, and only when an
                // item matches.
                rem ??= remaining(r);
                // An item missing from the map keeps its full quantity; remaining at or below 1e-9
                // counts as returned, to absorb floating-point residue.
                double rm = rem.TryGetValue(it.Idx, out var x) ? x : it.Qty;
                sales.Add(new SerialSale(r, it, rm <= 1e-9, PosSerial.WarrantyState(it.WarrantyUntil, now)));
            }
        }

        return sales;
    }

    /// <summary>
    /// Seriyle tam eşleşen ve iade edilmemiş ilk satış; yoksa <c>null</c>.
    /// </summary>
    public static SerialSale? SoldNotReturned(
        IReadOnlyList<SerialReceipt> receipts,
        string? serial,
        Func<SerialReceipt, IReadOnlyDictionary<int, double>> remaining)
    {
        // Returns the first unreturned exact match in receipt order.
        return FindSales(receipts, serial, remaining, exactOnly: true).FirstOrDefault(s => !s.Returned);
    }

    /// <summary>
    /// Satış fişinin her kalemi için iadelerden sonra kalan miktar (idx → miktar). İade fişleri
    /// <c>OriginalReceiptId</c> ve <c>RefIdx</c> ile satış kalemlerine eşlenir.
    /// </summary>
    public static IReadOnlyDictionary<int, double> RemainingByLine(
        SerialReceipt sale,
        IReadOnlyList<SerialReceipt> all)
    {
        var refunded = new Dictionary<int, double>();
        foreach (var receipt in all)
        {
            if (receipt.Type != "refund" || receipt.OriginalReceiptId != sale.Id)
            {
                continue;
            }

            // Refund items without a refIdx mapping to a sale item are ignored.
            if (receipt.RefIdx is { } refIdx)
            {
                foreach (var refundItem in receipt.Items)
                {
                    if (refIdx.TryGetValue(refundItem.Idx, out var orig))
                    {
                        refunded[orig] = refunded.GetValueOrDefault(orig) - refundItem.Qty;
                    }
                }
            }
        }

        // ToDictionary throws on duplicate item idx values; results are rounded to three decimals
        // and never below zero.
        return sale.Items.ToDictionary(
            it => it.Idx,
            it => Math.Max(0.0, Math.Round((it.Qty - refunded.GetValueOrDefault(it.Idx)) * 1000.0, MidpointRounding.AwayFromZero) / 1000.0));
    }

    /// <summary>
    /// JSON fiş nesnesini <see cref="SerialReceipt"/> modeline okur. Metin <c>id</c> yoksa
    /// <c>null</c>; nesne olmayan kalemler atlanır.
    /// </summary>
    public static SerialReceipt? ReceiptOf(JsonObject? o)
    {
        if (!(o?["id"] is JsonValue iv && iv.TryGetValue<string>(out var id)))
        {
            return null;
        }

        var items = new List<SerialReceiptItem>();
        var refIdxMap = new Dictionary<int, int>();
        if (o["items"] is JsonArray ia)
        {
            foreach (var node in ia)
            {
                if (node is not JsonObject e)
                {
                    continue;
                }

                // Without an integer idx, an item takes its position among the object items kept
                // so far.
                int eidx = (e["idx"] as JsonValue) is JsonValue ex && ex.TryGetValue<int>(out var x) ? x : items.Count;
                items.Add(new SerialReceiptItem(eidx, VStr(e["name"]) ?? "", VNum(e["qty"]) ?? 0, VStr(e["serialNumber"]), VStr(e["serialKind"]), VStr(e["warrantyUntil"])));
                if (e["refIdx"] is JsonValue rv && rv.TryGetValue<int>(out var ri))
                {
                    refIdxMap[eidx] = ri;
                }
            }
        }

        int? number = (o["number"] as JsonValue) is JsonValue nv && nv.TryGetValue<int>(out var nn) ? nn : null;
        // Type defaults to "sale"; the refIdx map is null when no item carried refIdx.
        return new SerialReceipt(id, VStr(o["type"]) ?? "sale", number, VStr(o["issuedAt"]), items, VStr(o["originalReceiptId"]), refIdxMap.Count > 0 ? refIdxMap : null);
    }

    /// <summary>JSON değeri metinse döner, değilse <c>null</c>.</summary>
    internal static string? VStr(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>JSON değeri sayıysa döner, değilse <c>null</c>.</summary>
    internal static double? VNum(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var x) ? x : null;
}
