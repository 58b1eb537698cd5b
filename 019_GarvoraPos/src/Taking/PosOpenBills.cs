using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Taking;

/// <summary>The POS “Open orders” search modal logic. Pure — no UI refs.</summary>
public static class PosOpenBills
{
    /// <summary>Rows <see cref="SearchMin"/> or fewer → no search control (platform).</summary>
    public const int SearchMin = 6;

    /// <summary>Table‑idle default threshold.</summary>
    public const int IdleDefaultMin = 20;

    /// <summary>The bill's kind — the order's tokens, else a QR group name by scan‑code prefix.</summary>
    public static OpenBillKind KindOf(OrderSummary o) => BillScanCode.KindOf(o.OrderType, o.Source);

    /// <summary>The distinct kinds among <paramref name="bills"/>, each with its count, in display order.</summary>
    public static IReadOnlyList<(OpenBillKind Kind, int Count)> Kinds(IEnumerable<OrderSummary> bills)
    {
        Dictionary<OpenBillKind, int> counts = bills.GroupBy(KindOf).ToDictionary(g => g.Key, g => g.Count());
        // Kinds follow the enum's declaration order, not their counts. Kinds with no bills are
        // left out.
        return Enum.GetValues<OpenBillKind>().Where(counts.ContainsKey).Select(k => (k, counts[k])).ToList();
    }

    /// <summary>The kind the list filters by: the chip still present, else none (never hides sole‑kind bills).</summary>
    public static OpenBillKind? EffectiveKind(IEnumerable<OrderSummary> bills, OpenBillKind? kind) =>
        kind is { } k && bills.Any(o => KindOf(o) == k) ? k : null;

    /// <summary>Rows after the effective filter, oldest‑elapsed first (session‑start asc, unparseable last).</summary>
    public static IReadOnlyList<OrderSummary> Rows(IReadOnlyList<OrderSummary> bills, OpenBillKind? kind)
    {
        OpenBillKind? k = EffectiveKind(bills, kind);
        // Unparseable or missing times sort as long.MaxValue, which puts them last. OrderBy is
        // stable, so ties keep their input order.
        return bills
            .Where(o => !k.HasValue || KindOf(o) == k)
            .OrderBy(o => PosStaleBills.ParseMs(o.SessionStart ?? o.UpdatedAt) ?? long.MaxValue)
            .ToList();
    }

    /// <summary>The search field is shown past <see cref="SearchMin"/> rows or with a non‑empty query — the query
    /// is judged against the <em>unfiltered</em> count, so a narrowing kind chip never hides a live filter.</summary>
    public static bool ShowSearch(IReadOnlyCollection<OrderSummary> bills, string query) =>
        bills.Count > SearchMin || !string.IsNullOrWhiteSpace(query);

    /// <summary>Case‑insensitive match over display label, bill number, scan token,
    /// optional <see cref="OrderSummary.TabName"/>, customer, id — blank query → the rows.</summary>
    public static IReadOnlyList<OrderSummary> Search(IReadOnlyList<OrderSummary> rows, string query)
    {
        // A blank or null query returns the same rows list unchanged.
        string q = (query ?? "").Trim().ToLowerInvariant();
        // Order numbers of 0 or less are not searchable, and null fields are skipped. Both sides
        // are lowercased with the invariant culture before the ordinal compare.
        return q.Length == 0 ? rows : rows.Where(o => new[] { PosStaleBills.Label(o), o.OrderNumber > 0
            ? o.OrderNumber.ToString(CultureInfo.InvariantCulture) : null, o.QrCodeName, o.QrCode, o.TabName,
            o.CustomerName, o.OrderId }.Any(v => v is not null && v.ToLowerInvariant().Contains(q, StringComparison.Ordinal))).ToList();
    }

    /// <summary>Table‑idle threshold from an <see cref="OrderSummary.Appearance"/> JSON blob (null/unreadable/
    /// unset/false → null; true → set-or-default, missing/invalid coerced to <see cref="IdleDefaultMin"/>).</summary>
    public static int? TableIdleOf(string? appearanceJson)
    {
        if (string.IsNullOrWhiteSpace(appearanceJson)) return null;
        try
        {
            // Valid JSON that is not an object, including a literal null, is treated as unset.
            return TableIdleOf(JsonNode.Parse(appearanceJson) as JsonObject);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as unset, so no timer is shown.
            return null;
        }
    }

    /// <inheritdoc cref="TableIdleOf(string?)"/>
    public static int? TableIdleOf(JsonObject? a)
    {
        // Only a JSON true turns the timer on. A string "true" or the number 1 leaves it off.
        bool show = a?["showTableTimer"] is JsonValue sv
                    && sv.GetValueKind() == JsonValueKind.True;
        if (!show) return null;
        // Accepts strings or numbers, for example "12.5" rounds to 13. Other kinds fall back to
        // 20. Out-of-range values clamp, so 2 becomes 5 and 500 becomes 240.
        double? raw = a!["tableIdleMinutes"] is JsonValue tv
                      ? tv.GetValueKind() switch
                      {
                          JsonValueKind.String => double.TryParse(tv.GetValue<string>().Trim(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                              ? d : null,
                          JsonValueKind.Number => double.TryParse(tv.ToJsonString(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                              ? n : null,
                          _ => null,
                      }
                      : null;
        return IdleMinutes(raw);
    }

    /// <summary>The idle threshold for a raw minutes value: round‑half‑up clamped to 5–240, no/non‑finite → default.</summary>
    public static int IdleMinutes(double? raw) =>
        raw is not { } v || !double.IsFinite(v) ? IdleDefaultMin
            : Math.Clamp((int)Math.Round(v, MidpointRounding.AwayFromZero), 5, 240);

    /// <summary>A row's live clock (age/idle) at <paramref name="nowMs"/>; null when no creation anchor parses.</summary>
    public static PosBillTimer? Timer(OrderSummary o, long nowMs, int idleThresholdMin)
    {
        // The first of SessionStart, CreatedAt and UpdatedAt that parses becomes the seated
        // anchor. Later fields are ignored once one parses.
        long? created = new[] { o.SessionStart, o.CreatedAt, o.UpdatedAt }
            .Select(PosStaleBills.ParseMs).FirstOrDefault(x => x.HasValue);
        if (created is not { } c) return null;
        var lastServed = false;
        if (PosStaleBills.ParseMs(o.LastItemAt) is { } li && li > c) c = li;
        // Uses >= so a served time equal to the current anchor still wins and marks the bill as
        // served. The last-item check above uses a strict >, so an equal item time leaves the
        // anchor unchanged.
        if (PosStaleBills.ParseMs(o.LastServedAt) is { } ls && ls >= c) { c = ls; lastServed = true; }
        // Seated counts from the first parseable anchor, not from the adjusted idle anchor.
        // Integer division truncates, so 119,999 ms gives 1 minute. Future timestamps clamp to 0.
        var seated = (int)Math.Max(0, (nowMs - created.Value) / 60000L);
        var idle = (int)Math.Max(0, (nowMs - c) / 60000L);
        // A threshold of 0 or less never flags idle. Thresholds coming through TableIdleOf are
        // always between 5 and 240.
        return new PosBillTimer(seated, idle, lastServed, idleThresholdMin > 0 && idle >= idleThresholdMin);
    }

    /// <summary>Like <see cref="Timer"/> but only for table bills (scan token set) with a set threshold (POS policy).</summary>
    public static PosBillTimer? TimerAtTable(OrderSummary o, long nowMs, int? idleThresholdMin) =>
        idleThresholdMin is { } t && !string.IsNullOrWhiteSpace(o.QrCode) ? Timer(o, nowMs, t) : null;

    /// <summary>"32′" under an hour, else "1:05" — the centred clock's form.</summary>
    public static string MinutesShort(int min)
    {
        int m = Math.Max(0, min);
        // For example, 125 gives "2:05" and 45 gives "45′". Negative values show as "0′".
        return m >= 60 ? $"{m / 60}:{m % 60:00}" : $"{m}′";
    }

    /// <summary>The centred row clock: "⏱ {seated} · {idle}" (+" · {idle badge}" when <see cref="PosBillTimer.Idle"/>).</summary>
    public static string Badge(PosOpenBillsTexts s, PosBillTimer tm) => $"⏱ {MinutesShort(tm.SeatedMin)}"
        + $" · {MinutesShort(tm.IdleMin)}{(tm.Idle ? $" · {s.IdleBadge}" : "")}";

    /// <summary>The row clock's description: the served or order template with {seated}/{idle} filled in,
    /// plus the idle suffix when <see cref="PosBillTimer.Idle"/>.</summary>
    public static string Describe(PosOpenBillsTexts s, PosBillTimer tm) =>
        (tm.LastServed ? s.DescribeServed : s.DescribeOrder)
            .Replace("{seated}", MinutesShort(tm.SeatedMin), StringComparison.Ordinal)
            .Replace("{idle}", MinutesShort(tm.IdleMin), StringComparison.Ordinal)
        + (tm.Idle ? s.IdleSuffix : "");

}

/// <summary>A bill's age and idleness at display time, in whole minutes (see <see cref="PosOpenBills.Timer"/>).</summary>
public sealed record PosBillTimer(int SeatedMin, int IdleMin, bool LastServed, bool Idle);
