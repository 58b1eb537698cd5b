namespace Garvora.Business.Menu;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>A pricing rule active within its schedule: either a percent discount or an absolute price. Equality is by JSON value.</summary>
public sealed record PricingRule(
    string Id = "",
    string? Label = null,
    IReadOnlyDictionary<string, string>? LabelTranslations = null,
    IReadOnlyList<DaySchedule>? Schedule = null,
    string Mode = "percent",
    double? DiscountPercent = null,
    double? Price = null
)
{
    /// <summary>null/default fields are omitted from the written object.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        if (Id != "") o["id"] = Id;
        if (Label is not null) o["label"] = Label;
        if (LabelTranslations is not null) o["labelTranslations"] = Garvora.Business.Data.Wire.MapJson(LabelTranslations);
        if (Schedule is not null) o["schedule"] = Garvora.Business.Data.Wire.ArrOf(Schedule, s => s.ToJson());
        // "percent" is the default mode and is left out, so From reads a missing mode back as
        // "percent".
        if (Mode != "percent") o["mode"] = Mode;
        if (DiscountPercent is { } dp) o["discountPercent"] = dp;
        if (Price is { } p) o["price"] = p;
        return o;
    }

    public static PricingRule From(System.Text.Json.Nodes.JsonObject o) =>
        new()
        {
            Id = Garvora.Business.Data.Wire.Str(o, "id") ?? "",
            Label = Garvora.Business.Data.Wire.Str(o, "label"),
            LabelTranslations = Garvora.Business.Data.Wire.StrMapN(o, "labelTranslations"),
            Schedule = o["schedule"] is System.Text.Json.Nodes.JsonArray ? Garvora.Business.Data.Wire.Objects(o["schedule"]).Select(DaySchedule.From).ToList() : null,
            Mode = Garvora.Business.Data.Wire.Str(o, "mode") ?? "percent",
            DiscountPercent = Garvora.Business.Data.Wire.Dbl(o, "discountPercent"),
            Price = Garvora.Business.Data.Wire.Dbl(o, "price"),
        };

    /// <summary>
    /// The comparison works on the written JSON, so a field holding its default value equals one
    /// that is absent, e.g. Mode "percent" equals no mode set.
    /// </summary>
    public bool Equals(PricingRule? other) => other is not null && Garvora.Business.Data.Wire.Same(ToJson(), other.ToJson());

    /// <summary>
    /// The hash comes from the same JSON text so that it stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}

public sealed record DishAvailability(IReadOnlyList<DaySchedule>? Schedule = null)
{
    /// <summary>null/default fields are omitted from the written object.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        if (Schedule is not null) o["schedule"] = Garvora.Business.Data.Wire.ArrOf(Schedule, s => s.ToJson());
        return o;
    }

    public static DishAvailability From(System.Text.Json.Nodes.JsonObject o) =>
        new()
        {
            Schedule = o["schedule"] is System.Text.Json.Nodes.JsonArray ? Garvora.Business.Data.Wire.Objects(o["schedule"]).Select(DaySchedule.From).ToList() : null,
        };

    public bool Equals(DishAvailability? other) => other is not null && Garvora.Business.Data.Wire.Same(ToJson(), other.ToJson());

    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}

/// <summary>The restaurant's local wall clock (weekday + minutes since midnight).</summary>
public readonly record struct LocalNow(Weekday Weekday, int Minutes);

/// <summary>Effective pricing. Original and Rule are set only when a rule lowered the price.</summary>
public sealed record PriceResult(double Price, double? Original = null, PricingRule? Rule = null);

/// <summary>Schedule gate, stoplist check and effective-price rule picking. Times compare as minutes since midnight in the restaurant's local time.</summary>
public static class MenuAvailability
{
    /// <summary>Weekday and minutes of the instant in the given time zone; an absent or unknown zone falls back to the local zone.</summary>
    public static LocalNow LocalNow(string? tz, DateTimeOffset at)
    {
        var zone = TimeZoneInfo.Local;
        // A blank id keeps the local zone without trying a lookup, and only not-found or
        // invalid-zone errors are swallowed.
        if (!string.IsNullOrWhiteSpace(tz))
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(tz); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { /* unknown id → fall back to local */ }
        var zoned = TimeZoneInfo.ConvertTime(at, zone);
        // DayOfWeek counts Sunday as 0; adding 6 mod 7 makes Monday index 0, e.g. Sunday (0)
        // becomes 6 and Monday (1) becomes 0, matching Weekdays.Order.
        return new LocalNow(Weekdays.Order[((int)zoned.DayOfWeek + 6) % 7], zoned.Hour * 60 + zoned.Minute);
    }

    /// <summary>Parses "HH:MM" into minutes since midnight; missing or unparseable segments count as 0.</summary>
    private static int ToMinutes(string time)
    {
        var parts = time.Split(':');
        // A bad hour or minute segment counts as 0, so "9:xx" reads as 540 and an empty string
        // reads as 0.
        var h = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ph) ? ph : 0;
        var minutes = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pm) ? pm : 0;
        return h * 60 + minutes;
    }

    /// <summary>
    /// Adding 6 mod 7 steps back one day with wrap-around, e.g. from Monday (0) to Sunday (6).
    /// </summary>
    private static Weekday PrevWeekday(Weekday w) => Weekdays.Order[(Weekdays.Order.ToList().IndexOf(w) + 6) % 7];

    /// <summary>No schedule entry open on any day (an all-closed schedule therefore reads as always open).</summary>
    public static bool ScheduleIsEmpty(IReadOnlyList<DaySchedule>? schedule) =>
        schedule is null || schedule.Count == 0 || !schedule.Any(d => d.IsOpen);

    /// <summary>True when the local moment falls within the schedule: an empty schedule or an open day without periods is open all day, and overnight periods carry over into the next morning.</summary>
    public static bool IsWithinSchedule(IReadOnlyList<DaySchedule>? schedule, LocalNow now)
    {
        // ScheduleIsEmpty also holds when every day is closed, so such a schedule admits every
        // moment.
        if (ScheduleIsEmpty(schedule)) return true; // all-day open, matches "no windows" convention
        var today = schedule!.FirstOrDefault(d => Weekdays.FromWire(d.Weekday) == now.Weekday);
        if (today is not null && today.IsOpen)
        {
            // An open day with no periods is open all day and needs no carry-over check.
            if (today.Periods.Count == 0) return true;
            foreach (var p in today.Periods)
            {
                var start = ToMinutes(p.Start);
                var end = ToMinutes(p.End);
                // An end at or before the start marks a window crossing midnight even without the
                // flag, so 00:00 as an end means "until midnight".
                if (p.Overnight || end <= start)
                {
                    // An overnight period counts as open from its start until midnight today; the
                    // part after midnight is checked against the previous day below.
                    if (now.Minutes < start) continue; // overnight window not started yet today
                    return true;
                }
                // The start is inclusive and the end exclusive, so 09:00–17:00 admits 540 through
                // 1019 minutes.
                if (now.Minutes >= start && now.Minutes < end) return true;
            }
        }
        // Still inside an overnight/inverted window that opened yesterday evening.
        var prev = schedule.FirstOrDefault(d => Weekdays.FromWire(d.Weekday) == PrevWeekday(now.Weekday));
        if (prev is not null && prev.IsOpen)
            foreach (var p in prev.Periods)
            {
                // Only overnight or inverted periods spill past midnight; a same-day period from
                // yesterday cannot cover this morning.
                if (!(p.Overnight || ToMinutes(p.End) <= ToMinutes(p.Start))) continue;
                // With a window 22:00–02:00 yesterday, 01:30 (90 minutes) is still open and 02:00
                // (120) is closed, since the end is exclusive.
                if (now.Minutes < ToMinutes(p.End)) return true;
            }
        return false;
    }

    /// <summary>True when any of the schedules admits the local moment; no schedules at all means available.</summary>
    public static bool IsAvailableNow(IReadOnlyList<IReadOnlyList<DaySchedule>> schedules, LocalNow now) =>
        schedules is null || schedules.Count == 0 || schedules.Any(s => IsWithinSchedule(s, now));

    /// <summary>The first period of today's open day in any schedule, else the first open day with periods in week order, formatted as start–end; null when none.</summary>
    public static string? TodayWindowHint(IReadOnlyList<IReadOnlyList<DaySchedule>>? schedules, LocalNow now)
    {
        if (schedules is null || schedules.Count == 0) return null;
        foreach (var s in schedules)
        {
            var today = s.FirstOrDefault(d => Weekdays.FromWire(d.Weekday) == now.Weekday);
            // Today's first period is returned even when it has already ended or not yet begun,
            // since it serves only as a hint.
            if (today is not null && today.IsOpen && today.Periods.Count > 0) return $"{today.Periods[0].Start}–{today.Periods[0].End}";
        }
        // When no schedule has periods today, the hint falls back to the first open day in week
        // order starting Monday, not to the next day after today.
        foreach (var s in schedules)
            foreach (var wd in Weekdays.Order)
            {
                var d = s.FirstOrDefault(x => Weekdays.FromWire(x.Weekday) == wd);
                if (d is not null && d.IsOpen && d.Periods.Count > 0) return $"{d.Periods[0].Start}–{d.Periods[0].End}";
            }
        return null;
    }

    /// <summary>Stoplisted when flagged, until a parseable until-time has passed; an empty or unparseable until-time keeps it stoplisted.</summary>
    public static bool IsStoplisted(bool? stoplist, string? stoplistUntil, DateTimeOffset at)
    {
        if (stoplist != true) return false;
        if (string.IsNullOrWhiteSpace(stoplistUntil)) return true;
        // A until-time without an offset is read as UTC, so "2030-01-01T10:00" means 10:00 UTC and
        // not the restaurant's local time.
        if (!DateTimeOffset.TryParse(stoplistUntil, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until)) return true;
        // The until-time itself is exclusive, so the dish is back exactly at that instant.
        return at < until;
    }

    /// <summary>Rounds to two decimals, half away from zero.</summary>
    private static double Round2(double v) => Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100;

    private static double? RulePrice(double basePrice, PricingRule rule) => rule.Mode switch
    {
        "percent" when !(rule.DiscountPercent.GetValueOrDefault() <= 0) => Round2(basePrice * (1 - rule.DiscountPercent.GetValueOrDefault() / 100.0)),
        "absolute" when rule.Price is { } p => Round2(p),
        _ => null,
    };

    /// <summary>The lowest price among the rules active at the local moment, if it is below the base price; otherwise the base price.</summary>
    public static PriceResult EffectivePrice(double basePrice, IReadOnlyList<PricingRule>? pricing, LocalNow now)
    {
        if (pricing is null or { Count: 0 }) return new PriceResult(basePrice);
        (double Price, PricingRule Rule)? best = null;
        foreach (var rule in pricing)
            if (IsWithinSchedule(rule.Schedule, now) && RulePrice(basePrice, rule) is { } p && !(p >= basePrice) && (best is null || p < best.Value.Price))
                best = (p, rule);
        // Original is only set when a rule actually lowered the price, so callers can show a
        // strikethrough price based on it.
        return best is { } b ? new PriceResult(b.Price, basePrice, b.Rule) : new PriceResult(basePrice);
    }
}
