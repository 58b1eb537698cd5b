/*
 * Builds a one-day summary from receipts that are already loaded. Each receipt is placed by local
 * day and hour in the location's time zone, and voided receipts, unparseable ones and those from
 * other days are skipped. Staff attribution runs for every remaining sale or refund, whatever the
 * scope. Counts, tips, the hourly histogram and top items are limited to the viewer's receipts in
 * Mine scope. Access and EffectiveScope decide which scope a caller actually gets, BarShare and
 * HourLabel help draw the histogram, and money is rounded to two places away from zero at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvora.Pos.Money;

namespace Garvora.Pos.DaySummary;

/// <summary>Итог дня из уже загруженных квитанций.</summary>
public static class DaySummaryCalc
{
    public static System.TimeZoneInfo? Zone(string? id)
    {
        // A blank id or one the system cannot resolve yields null instead of an exception, so
        // callers can fall back to UTC.
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return System.TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
        catch (System.Exception ex) when (
            ex is System.TimeZoneNotFoundException or System.InvalidTimeZoneException
            or System.Security.SecurityException)
        { return null; }
    }

    /// <summary>Дата и час квитанции по IANA-поясу локации.</summary>
    public static (string Day, int Hour) LocalDayHour(System.DateTimeOffset at, string? timeZone)
    {
        // A missing or unknown zone falls back to UTC. The day is formatted with the invariant
        // culture, so Compute can compare it as a plain string with the day of Now.
        var local = System.TimeZoneInfo.ConvertTime(at, Zone(timeZone) ?? System.TimeZoneInfo.Utc);
        return (local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), local.Hour);
    }

    /// <summary>
    /// Text without an offset is read as UTC. Blank or unparseable text gives null, and Compute
    /// then skips the receipt.
    /// </summary>
    public static System.DateTimeOffset? ParseAt(string? iso) =>
        string.IsNullOrWhiteSpace(iso) ||
        !System.DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var v)
            ? null
            : (System.DateTimeOffset?)v;

    /// <summary>Авторство продажи по квитанции: действие <c>audit.operator</c>,
    /// иначе кассир.</summary>
    public static string ReceiptAuthorSub(Receipt r) =>
        (r.Audit?.Operator?.Sub is { Length: > 0 } op ? op : r.Cashier?.Sub ?? "").Trim();

    /// <summary>Оффлайн-квитанция без авторства получает владельца-сессию.</summary>
    private static string AuthorOf(Receipt r, string sessionSub)
    {
        var a = ReceiptAuthorSub(r);
        // An offline (Pending) receipt with neither operator nor cashier is credited to the
        // session's user. Otherwise the result is empty, which gives no till share and never
        // matches a non-empty viewer.
        return a.Length > 0 ? a : r.Pending == true ? sessionSub : "";
    }

    /// <summary>Кому причитаются чаевые: <c>audit.tipBeneficiary</c>, иначе
    /// <see cref="AuthorOf"/>.</summary>
    private static string TipOwnerSub(Receipt r, string sessionSub) =>
        (r.Audit?.TipBeneficiary?.Sub is { Length: > 0 } tb ? tb : AuthorOf(r, sessionSub)).Trim();

    /// <summary>Доля товарной части в продаже, 0…1. Чаевые и сервисный сбор в неё
    /// не входят. 0 — нечего делить.</summary>
    private static double GoodsRatio(Receipt r)
    {
        var gross = Math.Abs(r.Subtotal);
        // A subtotal below half a cent returns 0, which keeps the division away from zero.
        if (gross < 0.005) return 0;
        // Example: subtotal 100, total 115, tip 10, fee 5 gives (115-10-5)/100 = 1.0. A discounted
        // total of 90 with no tip or fee gives 0.9, so staff line shares carry the discount.
        var goods = (Math.Abs(r.Total) - Math.Abs(r.Tip) - Math.Abs(r.ServiceFee)) / gross;
        // The ratio is capped at 1, and negative or non-finite ratios become 0.
        return double.IsFinite(goods) && goods > 0 ? Math.Min(1, goods) : 0;
    }

    /// <summary>Ключ позиции: по <c>itemId</c>, без него — по имени без учёта
    /// регистра и крайних пробелов.</summary>
    private static string ItemKey(ReceiptItem it) => string.IsNullOrEmpty(it.ItemId)
        ? "name:" + it.Name.Trim().ToLowerInvariant()
        : "id:" + it.ItemId;

    /// <summary>Итог.</summary>
    public static DaySummaryResult Compute(DaySummaryInput input)
    {
        // Trimmed so that comparisons with the trimmed author and tip-owner subs match.
        var viewer = (input.ViewerSub ?? "").Trim();
        var sessionSub = (input.SessionSub ?? "").Trim();
        // The local day of Now decides which receipts count, and its hour widens the histogram.
        var (day, nowHour) = LocalDayHour(input.Now, input.TimeZone);
        int saleCount = 0, refundCount = 0, prepaymentCount = 0, pending = 0;
        double gross = 0, refunds = 0, prepayments = 0, tips = 0;
        string? last = null; System.DateTimeOffset? lastAt = null; string? currency = null;
        var hours = new System.Collections.Generic.SortedDictionary<int, (int Count, double Total)>();
        // Keyed by ItemKey. itemKeys keeps first-seen order, which the stable sort below preserves
        // for full ties.
        var items = new System.Collections.Generic.Dictionary<string, (string Name, double Qty, double Total)>(System.StringComparer.Ordinal);
        var itemKeys = new System.Collections.Generic.List<string>();
        var staff = new System.Collections.Generic.Dictionary<string, (string? Name, double Services, double Goods, double Till)>(System.StringComparer.Ordinal);
        var hasStaffLines = false;
        void Staff(string sub, string? name,
            double services = 0, double goods = 0, double till = 0)
        {
            var old = staff.GetValueOrDefault(sub);
            // The first non-blank name stays for a sub, and amounts add up across calls.
            staff[sub] = (old.Name ?? (string.IsNullOrWhiteSpace(name) ? null : name),
                old.Services + services, old.Goods + goods, old.Till + till);
        }

        var byId = new System.Collections.Generic.Dictionary<string, Receipt>(System.StringComparer.Ordinal);
        // Only the first receipt per id is kept, so a refund can look up its original sale.
        foreach (var rc in input.Receipts) byId.TryAdd(rc.Id, rc);
        foreach (var r in input.Receipts)
        {
            if (r.Void?.OpId is { Length: > 0 }) continue;
            var at = ParseAt(r.IssuedAt);
            if (at is null) continue;
            var local = LocalDayHour(at.Value, input.TimeZone);
            if (local.Day != day) continue;
            var isViewer = viewer.Length > 0 && AuthorOf(r, sessionSub) == viewer;
            var isViewerTip = viewer.Length > 0 && TipOwnerSub(r, sessionSub) == viewer;
            var totalTips = r.Tip;
            // Location scope sums all tips, while Mine sums only tips owned by the viewer. Refund
            // tips always subtract their absolute value.
            if (input.Scope == DaySummaryScope.Location || isViewerTip)
            {
                if (r.Type == "sale") tips += totalTips;
                else if (r.Type == "refund") tips -= System.Math.Abs(totalTips);
            }
            if (r.Type == "sale" || r.Type == "refund")
            {
                var sign = r.Type == "refund" ? -1 : 1;
                // A refund uses the original sale's goods ratio when that sale is among the loaded
                // receipts, and its own ratio otherwise.
                var refundOf = r.Type == "refund" && r.OriginalReceiptId is { Length: > 0 } rid
                    ? byId.GetValueOrDefault(rid) : null;
                var parent = refundOf ?? r;
                var goodsRatio = GoodsRatio(parent);
                var staffLined = 0d;
                foreach (var item in r.Items)
                {
                    var prov = (item.ProviderSub ?? "").Trim();
                    // A line with a provider ignores its seller. Lines with neither are left to
                    // the author's till share.
                    var seller = prov.Length > 0 ? "" : (item.SellerSub ?? "").Trim();
                    if (prov.Length == 0 && seller.Length == 0) continue;
                    hasStaffLines = true;
                    // Example: a line of 40 with ratio 0.9 credits 36.
                    var part = Math.Abs(item.LineTotal) * goodsRatio;
                    staffLined += part;
                    // Услуга — исполнителю, товар — продавцу.
                    if (prov.Length > 0) Staff(prov, null, services: sign * part);
                    else Staff(seller, null, goods: sign * part);
                }
                // Остаток продажи без ответственного по строкам — автору квитанции.
                var author = AuthorOf(r, sessionSub);
                // Total minus tips minus staffed parts, floored at 0. Example: total 100, tip 10,
                // staffed 36 leaves 54 for the author.
                var tillPart = Math.Max(0, Math.Abs(r.Total) - Math.Abs(totalTips) - staffLined);
                if (author.Length > 0 && tillPart > 0)
                    Staff(author, r.Audit?.Operator?.Sub == author ? r.Audit.Operator.Name : r.Cashier?.Name,
                        till: sign * tillPart);
            }

            // From here on, Mine scope counts only the viewer's receipts. Staff totals above
            // already include everyone.
            if (input.Scope == DaySummaryScope.Mine && !isViewer) continue;

            if (currency is null && !string.IsNullOrEmpty(r.Currency)) currency = r.Currency;
            if (r.Pending == true) pending++;
            // Keeps the original string of the latest instant.
            if (lastAt is null || at > lastAt) { lastAt = at; last = r.IssuedAt; }
            // Amounts exclude tips.
            var amount = System.Math.Abs(r.Total) - System.Math.Abs(totalTips);
            // Prepayments stay out of the histogram, the items and Net.
            if (r.Type == "prepayment") { prepaymentCount++; prepayments += amount; continue; }
            var direction = r.Type == "refund" ? -1 : 1;   // Возврат уменьшает сумму часа.
            if (direction > 0) { saleCount++; gross += amount; } else { refundCount++; refunds += amount; }
            var slot = hours.GetValueOrDefault(local.Hour);
            // A refund lowers its hour's total but not its count.
            hours[local.Hour] = (slot.Count + (direction > 0 ? 1 : 0), slot.Total + amount * direction);
            foreach (var it in r.Items)
            {
                var name = (it.Name ?? "").Trim();
                if (name.Length == 0) continue;
                var key = ItemKey(it);
                // The first name seen for a key is kept.
                if (!items.TryGetValue(key, out var acc)) { acc = (name, 0, 0); itemKeys.Add(key); }
                items[key] = (acc.Name, acc.Qty + direction * System.Math.Abs(it.Qty),
                    acc.Total + direction * System.Math.Abs(it.LineTotal));
            }
        }

        // The histogram runs from the earlier of the first receipt hour and the current hour up to
        // the later of the last receipt hour and the current hour. Example: receipts at 9 and 11
        // with now at 14 give hours 9 to 14, with zero slots filled in.
        var firstHour = hours.Count > 0 ? System.Math.Min(hours.Keys.Min(), nowHour) : nowHour;
        var lastHour = hours.Count > 0 ? System.Math.Max(nowHour, hours.Keys.Max()) : nowHour;
        var histogram = new System.Collections.Generic.List<DaySummaryHour>();
        for (var h = firstHour; h <= lastHour; h++)
        {
            var slot = hours.GetValueOrDefault(h);
            histogram.Add(new DaySummaryHour(h, slot.Count, R2(slot.Total)));
        }
        DaySummaryHour? peak = null;
        // Only positive totals qualify, and the strict comparison keeps the earliest hour on ties.
        // The peak is null when no hour is positive.
        foreach (var h in histogram) if (h.Total > 0 && (peak is null || h.Total > peak.Total)) peak = h;
        static double R2(double n) => Math.Round(n, 2, MidpointRounding.AwayFromZero);

        // Items with a non-positive net quantity are dropped. The rest are ordered by quantity,
        // then total, then name in the current culture, and limited to TopN.
        var topItems = itemKeys.Select(k => new { Key = k, v = items[k] })
            .Where(x => x.v.Qty > 0)
            .OrderByDescending(x => x.v.Qty).ThenByDescending(x => x.v.Total)
            .ThenBy(x => x.v.Name, System.StringComparer.CurrentCulture)
            .Take(input.TopN)
            .Select(x => new DaySummaryTopItem(x.Key, x.v.Name, R2(x.v.Qty), R2(x.v.Total))).ToList();
        // Mine keeps only the viewer's row, if the viewer was credited at all. Location keeps rows
        // with any non-zero rounded amount, ordered by total, then sub.
        var staffRows = staff.Select(kv => new DaySummaryStaffRow(kv.Key, kv.Value.Name,
                R2(kv.Value.Services), R2(kv.Value.Goods), R2(kv.Value.Till),
                R2(kv.Value.Services + kv.Value.Goods + kv.Value.Till)))
            .Where(x => input.Scope == DaySummaryScope.Mine ? x.Sub == viewer
                : x.Services != 0 || x.Goods != 0 || x.Till != 0)
            .OrderByDescending(x => x.Total).ThenBy(x => x.Sub, System.StringComparer.Ordinal).ToList();
        // Net is sales minus refunds, and AvgCheck is null when there are no sales.
        return new DaySummaryResult
        {
            Day = day,
            Sales = new DaySummaryCount(saleCount, R2(gross)),
            Refunds = new DaySummaryCount(refundCount, R2(refunds)),
            Prepayments = new DaySummaryCount(prepaymentCount, R2(prepayments)),
            Net = R2(gross - refunds),
            AvgCheck = saleCount > 0 ? R2(gross / saleCount) : null,
            Tips = R2(tips),
            Hours = histogram,
            PeakHour = peak?.Hour,
            Top = topItems,
            LastAt = last,
            Pending = pending,
            Currency = currency,
            Staff = staffRows,
            StaffLines = hasStaffLines
        };
    }

    /// <summary>Доступ к итогу: режим локации — у менеджера или того, кто может
    /// одобрять.</summary>
    public static DaySummaryAccess Access(bool isManager, bool canApprove,
        bool blindShiftClose) =>
        // При слепом закрытии смены ограничение касается только не-менеджера.
        new(isManager || canApprove, blindShiftClose && !isManager);

    /// <summary>Роль владельца или менеджера.</summary>
    public static bool IsManagerRole(string? role) => role is "owner" or "manager";

    /// <summary>Запрошенный режим не выше доступа.</summary>
    public static DaySummaryScope EffectiveScope(DaySummaryScope wanted,
        DaySummaryAccess access) =>
        wanted == DaySummaryScope.Location && access.CanLocation
            ? DaySummaryScope.Location : DaySummaryScope.Mine;

    /// <summary>Доля полосы часа от пика, 0…1: по сумме или, при скрытых деньгах,
    /// по числу продаж.</summary>
    public static double BarShare(DaySummaryHour h,
        IReadOnlyList<DaySummaryHour> hours, bool hideMoney)
    {
        // When money is hidden the bar uses the sale count, otherwise the total with negatives
        // treated as 0.
        static double Measure(DaySummaryHour x, bool moneyHidden) =>
            moneyHidden ? x.Count : Math.Max(0, x.Total);
        // The peak is at least 1, so an empty list or all-zero hours never divide by zero.
        var peak = Math.Max(1, hours.Count == 0 ? 0 : hours.Max(x => Measure(x, hideMoney)));
        // Example: totals 50, 200 and -30 give a peak of 200, so 50 maps to 0.25 and -30 to 0.
        return Math.Clamp(Measure(h, hideMoney) / peak, 0, 1);
    }

    /// <summary>Подпись часа «ЧЧ:00».</summary>
    public static string HourLabel(int hour) => hour.ToString("00", CultureInfo.InvariantCulture) + ":00";
}
