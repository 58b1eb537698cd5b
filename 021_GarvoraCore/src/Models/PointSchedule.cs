using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Core.Models;

/// <summary>A point's schedules, list prices, service charges and discounts, evaluated on the point's own local clock.</summary>
public static class PointSchedule
{
    private static readonly string[] Weekdays = [
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday"];
    public const string FallbackTimezone = "Asia/Tbilisi"; // a point the owner never named
    public const string DiscountReasonCode = "discount.promo";
    private const double LargePartyMinFloor = 2d;

    /// Resolves a zone id; null when it is empty, unknown or unavailable.
    private static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Zone ids are looked up on the host, so whether a name resolves depends on the time zone
        // data installed there.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// Aliases are rewritten before lookup so either spelling resolves to the same zone id.
    /// </summary>
    private static string NormalizeZone(string? name) => (name?.Trim() ?? "") switch
    {
        "Pacific/Sydney" => "Australia/Sydney",
        "Europe/Tbilisi" => FallbackTimezone,
        var key => key,
    };

    public static string ScheduleTimezone(string? settingsTimezone, string? topTimezone, string? country, string? brandDomain)
    {
        // The settings zone is tried before the top-level zone; the first one that resolves on
        // this machine is kept.
        foreach (string? raw in new[] { settingsTimezone, topTimezone })
        {
            string tz = NormalizeZone(raw);
            if (Zone(tz) is not null) return tz;
        }
        string? region = BrandCountries.GetValueOrDefault((brandDomain?.Trim().ToLowerInvariant() ?? ""));
        // The explicit country wins over the country implied by the brand domain, and the fallback
        // zone is used only when neither maps to a zone.
        return CountryTimezones.GetValueOrDefault((country?.Trim().ToUpperInvariant() ?? ""))
            ?? CountryTimezones.GetValueOrDefault(region ?? "") ?? FallbackTimezone;
    }

    public static LocalNow LocalNowAt(string timezone, long atMs)
    {
        // An unknown or empty zone falls back to UTC rather than throwing.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(atMs), Zone(timezone) ?? TimeZoneInfo.Utc);
        // DayOfWeek counts Sunday as 0; shifting by 6 modulo 7 maps it onto the Monday-first
        // Weekdays array, e.g. Sunday (0) becomes index 6 and Monday (1) index 0.
        return new LocalNow(Weekdays[((int)local.DayOfWeek + 6) % 7], local.Hour * 60 + local.Minute, local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public static bool IsIsoDate(string? v) =>
        v is not null && IsoDateRe.IsMatch(v) && DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static string AddDaysIso(string date, int days)
    {
        var d = DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        d = d.AddDays(days);
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static bool DateInSeason(ScheduleDay? day, string? date)
    {
        // With no day or no date the season cannot restrict, so the day counts as in season.
        if (day is null || date is null) return true;
        // A missing or malformed ValidFrom or ValidTo leaves that side of the season open.
        if (IsIsoDate(day.ValidFrom) && string.CompareOrdinal(date, day.ValidFrom) < 0) return false;
        if (IsIsoDate(day.ValidTo) && string.CompareOrdinal(date, day.ValidTo) > 0) return false;
        return true;
    }

    /// The latest price change already due for `date` (`From` ≤ `date`); ties go to the later-listed entry.
    public static PriceChange? DuePriceChange(IReadOnlyList<PriceChange>? changes, string? date)
    {
        if (changes is null || changes.Count == 0 || date is null) return null;
        PriceChange? due = null;
        foreach (PriceChange c in changes)
        {
            // Entries with an invalid date or a non-positive price are skipped rather than used as
            // a zero price.
            if (c is null || !IsIsoDate(c.From) || c.Price <= 0) continue;
            // Ordinal comparison works only because both sides are fixed-width yyyy-MM-dd strings;
            // e.g. "2024-03-01" sorts after "2024-02-28".
            if (string.CompareOrdinal(c.From, date) > 0) continue;
            // Using >= lets a later entry with the same From replace an earlier one, so the
            // last-listed entry wins a tie.
            if (due is null || string.CompareOrdinal(c.From, due.From) >= 0) due = c;
        }
        return due;
    }

    public static double ListPriceOn(double basePrice, IReadOnlyList<PriceChange>? changes, string? date) =>
        DuePriceChange(changes, date)?.Price ?? basePrice;

    /// Midnight is 0:00; both parts take an optional leading sign, a malformed part reads as 0.
    private static int Minutes(string time)
    {
        string[] parts = time.Split(':');
        // Hour and minute are parsed independently; e.g. "9:5" gives 545 and "ab:30" gives 30.
        int h = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var hh) ? hh : 0;
        int m = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var mm) ? mm : 0;
        return h * 60 + m;
    }

    public static bool IsEmpty(IReadOnlyList<ScheduleDay>? schedule) => schedule is null || !schedule.Any(d => d.IsOpen);

    /// Is the local-now inside `schedule`? A period ending at or before its start runs past midnight.
    public static bool IsWithin(IReadOnlyList<ScheduleDay>? schedule, LocalNow now)
    {
        // A schedule with no open day never restricts, so it reads as always within.
        if (IsEmpty(schedule)) return true;
        ScheduleDay? day = schedule!.FirstOrDefault(d => d.Weekday == now.Weekday);
        if (day is not null && day.IsOpen && DateInSeason(day, now.Date))
        {
            // An open day with no periods is open for the whole day.
            if (day.Periods.Count == 0) return true; // open with no explicit period, solid all day
            foreach (SchedulePeriod p in day.Periods)
            {
                int start = Minutes(p.Start), end = Minutes(p.End);
                // A period whose end is at or before its start counts as overnight; today only its
                // evening part, from start to midnight, is checked here, the after-midnight tail
                // is matched against the previous day below.
                if (p.Overnight || end <= start) { if (now.Minutes >= start) return true; continue; }
                if (now.Minutes >= start && now.Minutes < end) return true;
            }
        }
        // A window past midnight runs early into tomorrow: yesterday's overnight span reaches this slot, so a Friday 23:30 to 02:00 schedule stays bookable into Saturday 01:00.
        string prevDay = Weekdays[(Array.IndexOf(Weekdays, now.Weekday) + 6) % 7];
        ScheduleDay? prev = schedule.FirstOrDefault(d => d.Weekday == prevDay);
        if (prev is not null
            && prev.IsOpen
            && DateInSeason(prev, now.Date is null ? null : AddDaysIso(now.Date, -1)))
        {
            foreach (SchedulePeriod p in prev.Periods)
            {
                int start = Minutes(p.Start), end = Minutes(p.End);
                bool overnight = p.Overnight || end <= start;
                // Only the part before the end time carries over; e.g. a Friday 23:30 to 02:00
                // period matches Saturday at 01:00 (60 < 120) but not at 02:00.
                if (overnight && now.Minutes < end) return true;
            }
        }
        return false;
    }

    // An override is active while it is well-formed and its `until` instant has not yet passed.
    public static bool OverrideActive(MenuPeriodOverride? o, long atMs)
    {
        if (o is null || !Hhmm.IsMatch(o.At) || !Weekdays.Contains(o.Weekday)) return false;
        // An until without an offset is taken as UTC.
        if (!DateTimeOffset.TryParse(o.Until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset untilDt)) return false;
        return atMs < untilDt.ToUnixTimeMilliseconds();
    }

    public static LocalNow PeriodClock(LocalNow now, MenuPeriodOverride? o, long atMs)
    {
        // An inactive or malformed override leaves the real local clock untouched.
        if (o is null || !OverrideActive(o, atMs)) return now;
        // The override names a weekday; when it differs from today the date moves one day forward,
        // so seasons are checked against tomorrow's date.
        string? date = now.Date is { } d ? (o.Weekday == now.Weekday ? d : AddDaysIso(d, 1)) : null;
        return new LocalNow(o.Weekday, Minutes(o.At), date);
    }

    /// A point's availability: available when any of `schedules` holds on the clock, shifted by an active override.
    public static bool IsAvailable(IReadOnlyList<IReadOnlyList<ScheduleDay>>? schedules, LocalNow now, MenuPeriodOverride? o, long atMs)
    {
        // No schedules at all means no restriction, so the point is available.
        if (schedules is null || schedules.Count == 0) return true;
        LocalNow clock = PeriodClock(now, o, atMs);
        return schedules.Any(s => IsWithin(s, clock));
    }

    /// <summary>
    /// Any type other than "percentage", including null, is read as a fixed amount.
    /// </summary>
    private static string FeeType(string? t) => t == "percentage" ? "percentage" : "fixed";

    /// Is the level's weekly window open at `atMs`?
    public static bool ServiceChargeOpen(PointRules r, long atMs) =>
        IsEmpty(r.ServiceChargeSchedule) || IsWithin(r.ServiceChargeSchedule, LocalNowAt(r.Timezone, atMs));

    /// A point's effective service-charge rule: an enabled table fee wins when it is unscoped or scoped to this point; otherwise the point's own service charge applies while its window is open. Null when nothing stands good.
    public static ServiceFee? PointServiceChargeRule(PointRules? r, TableFee? table, string? locationId, long atMs)
    {
        // A table fee counts only when it is enabled and its value is positive; otherwise the
        // point's own charge is considered.
        if (table is { Enabled: true, Value: > 0 })
        {
            string scope = table.LocationId?.Trim() ?? "", point = locationId?.Trim() ?? "";
            // An empty scope or an empty point id matches any point.
            if (scope.Length == 0 || point.Length == 0 || scope == point)
                return new ServiceFee { Enabled = true, Type = FeeType(table.Type), Value = table.Value };
        }
        if (r is { ServiceChargeEnabled: true, ServiceCharge: { } value } && value > 0)
        {
            // A configured charge outside its window yields null; it does not fall through to
            // anything else.
            if (!ServiceChargeOpen(r, atMs)) return null;
            return new ServiceFee { Enabled = true, Type = FeeType(r.ServiceChargeType), Value = value };
        }
        return null;
    }

    /// A point's effective large-party rule for a party of `guests`. A rule needs a whole-number guest gate of at least two and a positive percent. Null when nothing stands good.
    public static ServiceFee? LargePartyRule(PointRules? r, int? guests)
    {
        // The guest gate must be a whole number of at least two; e.g. 2.5 or 1 disables the rule.
        if (r is not { LargePartyFeeEnabled: true, LargePartyFeeMinGuests: { } gate } || gate != Math.Floor(gate) || gate < LargePartyMinFloor) return null;
        if (r.LargePartyFeePercent is not { } percent || percent <= 0) return null;
        // Missing guests never trigger the fee; a party exactly at the gate does.
        if (guests is not { } count || count < gate) return null;
        return new ServiceFee { Enabled = true, Type = "percentage", Value = percent };
    }

    /// Which rule a reservation takes, at most one per reservation: the party rule carries the night, otherwise the point's service charge rides.
    public static ServiceFee? PartyServiceChargeRule(PointRules? r, TableFee? table, string? locationId, int? guests, long atMs)
        => LargePartyRule(r, guests) ?? PointServiceChargeRule(r, table, locationId, atMs);

    /// The largest enabled discount whose window holds at `atMs` and whose segment, if any, the guest belongs to; null when none.
    public static ScheduledDiscount? ActiveDiscount(PointRules? r, long atMs, IReadOnlyCollection<string>? guestSegmentIds = null)
    {
        if (r is null || r.ScheduledDiscounts.Count == 0) return null;
        LocalNow now = LocalNowAt(r.Timezone, atMs);
        ScheduledDiscount? best = null;
        foreach (ScheduledDiscount discount in r.ScheduledDiscounts)
        {
            // An empty schedule disables the discount, unlike a service-charge schedule, where
            // empty means always open.
            if (!discount.Enabled || discount.Percent <= 0 || discount.Percent > 100 || IsEmpty(discount.Schedule) || !IsWithin(discount.Schedule, now)) continue;
            // A segment-scoped discount needs the guest's segment ids; with none supplied it never
            // applies.
            if (discount.SegmentId is { } seg && guestSegmentIds?.Contains(seg) != true) continue;
            // Strictly greater keeps the earlier discount when two share the same percent.
            if (best is null || discount.Percent > best.Percent) best = discount;
        }
        return best;
    }

    /// <summary>
    /// Only finite numbers count; NaN and infinities read as absent.
    /// </summary>
    private static double? Number(JsonNode n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;
    private static bool? Bool(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    private static string? Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// Cuts `s` to at most `n` UTF-16 code units.
    private static string Take(string s, int n) => s.Length <= n ? s : s[..n];

    /// At most this many discounts are read; ids and labels are cut to this length.
    private const int DiscountsMax = 10;
    private const int LabelMax = 40;

    /// A point's schedule from the report; empty when the value is not an array at all.
    public static IReadOnlyList<ScheduleDay> ReadSchedule(JsonNode? raw, bool requirePeriods = false)
    {
        List<ScheduleDay> days = [];
        if (raw is not JsonArray arr) return days;
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonObject obj) continue;
            string? weekday = Str(obj["weekday"]);
            if (weekday is null || !Weekdays.Contains(weekday)) continue; // nothing sensible to parse a day from
            JsonArray? ps = obj["periods"] as JsonArray;
            // The service-charge schedule passes requirePeriods, so its days without a periods
            // array are dropped entirely.
            if (ps is null && requirePeriods) continue;
            List<SchedulePeriod> periods = [];
            foreach (JsonNode? pn in ps ?? new JsonArray()) // a missing periods key on a day that still carries isOpen
            {
                if (pn is not JsonObject p) continue;
                string? start = Str(p["start"]), end = Str(p["end"]);
                if (start is null || end is null) continue;
                periods.Add(new SchedulePeriod { Start = start, End = end, Overnight = Bool(p["overnight"]) ?? false });
            }
            days.Add(new ScheduleDay
            {
                Weekday = weekday,
                IsOpen = Bool(obj["isOpen"]) ?? false, // a missing isOpen is undecided, treated as closed
                Periods = periods,
                ValidFrom = Str(obj["validFrom"]),
                ValidTo = Str(obj["validTo"]),
            });
        }
        return days;
    }

    /// A point's standing price changes from the report; empty when the value is not an array at all.
    public static IReadOnlyList<PriceChange> ReadPriceChanges(JsonNode? raw)
    {
        List<PriceChange> changes = [];
        if (raw is not JsonArray arr) return changes;
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonObject obj) continue;
            string? from = Str(obj["from"]);
            if (from is null) continue;
            double? price = Number(obj["price"])
                ?? (Str(obj["price"]) is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null);
            if (price is not { } p) continue;
            changes.Add(new PriceChange { From = from, Price = p });
        }
        return changes;
    }

    /// A point's scheduled discounts from the report. Empty when the value is not an array at all.
    public static IReadOnlyList<ScheduledDiscount> ReadDiscounts(JsonNode? raw)
    {
        List<ScheduledDiscount> discounts = [];
        if (raw is not JsonArray arr) return discounts;

        HashSet<string> takenIds = [];
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonObject obj) continue;
            // Discounts outside the range (0, 100] are dropped before they take an id.
            if (Number(obj["percent"]) is not { } percent || percent <= 0 || percent > 100) continue;

            // A duplicate or missing id gets a fresh one, "sd{n}", suffixed with "_" until it is unique.
            string id = Take(Str(obj["id"])?.Trim() ?? "", LabelMax);
            if (id.Length == 0 || takenIds.Contains(id))
            {
                // The fresh id is based on how many discounts have been kept so far, so the first
                // kept entry needing one becomes "sd1", or "sd1_" if that is taken.
                id = $"sd{discounts.Count + 1}";
                while (takenIds.Contains(id)) id += "_";
            }
            takenIds.Add(id);

            // A missing `enabled` reads as on, only an explicit false ever reaching the gate.
            discounts.Add(new ScheduledDiscount(
                id,
                Take(Str(obj["label"])?.Trim() ?? "", LabelMax),
                percent,
                ReadSchedule(obj["schedule"]),
                Bool(obj["enabled"]) != false,
                Str(obj["segmentId"]) is { } segmentId && SegmentId.IsMatch(segmentId) ? segmentId : null));
            // The cap counts kept discounts, so skipped entries do not use up the ten places.
            if (discounts.Count >= DiscountsMax) break;
        }
        return discounts;
    }

    /// A standing "this point's menu" period override; null when there is none, or it is malformed.
    public static MenuPeriodOverride? ReadOverride(JsonNode? raw)
    {
        // All three of at, weekday and until must be strings; their format is checked later in
        // OverrideActive.
        if (raw is not JsonObject obj || Str(obj["at"]) is not { } at || Str(obj["weekday"]) is not { } weekday || Str(obj["until"]) is not { } until) return null;
        return new MenuPeriodOverride(at, weekday, until, Str(obj["label"]));
    }

    /// A point's service-charge, large-party and discount rules read off the report, null when there are no settings.
    public static PointRules? RulesOf(LocationSettings? s, string? topTimezone, string? brandDomain)
    {
        if (s is null) return null;
        return new PointRules(ScheduleTimezone(s.Timezone, topTimezone ?? "", s.Country, brandDomain ?? ""))
        {
            ServiceChargeEnabled = Bool(s.ServiceChargeEnabled) ?? false,
            ServiceCharge = Number(s.ServiceCharge),
            ServiceChargeType = Str(s.ServiceChargeType),
            ServiceChargeSchedule = ReadSchedule(s.ServiceChargeSchedule, true),
            LargePartyFeeEnabled = Bool(s.LargePartyFeeEnabled) ?? false,
            LargePartyFeeMinGuests = Number(s.LargePartyFeeMinGuests),
            LargePartyFeePercent = Number(s.LargePartyFeePercent),
            ScheduledDiscounts = ReadDiscounts(s.ScheduledDiscounts),
            MenuPeriodOverride = ReadOverride(s.MenuPeriodOverride),
        };
    }

    /// A segment's own id: 1 to 64 letters, digits, underscore or hyphen.
    private static readonly Regex SegmentId = new(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);

    private static readonly Regex Hhmm = new(@"^[0-9]{1,2}:[0-9]{2}\z", RegexOptions.CultureInvariant);
    private static readonly Regex IsoDateRe = new(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}\z", RegexOptions.CultureInvariant);

    /// ISO 3166-1 alpha-2 country to the primary IANA zone that country's own locations keep.
    public static IReadOnlyDictionary<string, string> CountryTimezones { get; } = new Dictionary<string, string>
    {
        ["AE"] = "Asia/Dubai", ["AL"] = "Europe/Tirane", ["AM"] = "Asia/Yerevan", ["AR"] = "America/Buenos_Aires", ["AU"] = "Australia/Sydney",
        ["AZ"] = "Asia/Baku", ["BR"] = "America/Sao_Paulo", ["CA"] = "America/Toronto", ["CN"] = "Asia/Shanghai", ["CY"] = "Asia/Nicosia",
        ["DE"] = "Europe/Berlin", ["EG"] = "Africa/Cairo", ["ES"] = "Europe/Madrid", ["FJ"] = "Pacific/Fiji", ["FR"] = "Europe/Paris",
        ["GB"] = "Europe/London", ["GE"] = "Asia/Tbilisi", ["GR"] = "Europe/Athens", ["HR"] = "Europe/Zagreb", ["IN"] = "Asia/Kolkata",
        ["IT"] = "Europe/Rome", ["JP"] = "Asia/Tokyo", ["KR"] = "Asia/Seoul", ["MX"] = "America/Mexico_City", ["NG"] = "Africa/Lagos",
        ["NL"] = "Europe/Amsterdam", ["NZ"] = "Pacific/Auckland", ["PL"] = "Europe/Warsaw", ["PT"] = "Europe/Lisbon", ["RO"] = "Europe/Bucharest",
        ["RU"] = "Europe/Moscow", ["SG"] = "Asia/Singapore", ["TH"] = "Asia/Bangkok", ["TR"] = "Europe/Istanbul", ["US"] = "America/New_York",
        ["ZA"] = "Africa/Johannesburg",
    };

    /// Brand domain to the country the service runs there.
    public static IReadOnlyDictionary<string, string> BrandCountries { get; } = new Dictionary<string, string>
    {
        ["garvora.com"] = "US", ["garvora.ru"] = "RU", ["garvora.tr"] = "TR", ["localhost"] = "GE", ["symevio.tr"] = "TR",
        ["meni.ge"] = "GE", ["telsavex.al"] = "AL",
    };
}

/// A point's service-charge rule, large-party rule, discounts and period override, read off the report.
public sealed record PointRules(string Timezone)
{
    public bool ServiceChargeEnabled { get; init; }
    public double? ServiceCharge { get; init; }
    public string? ServiceChargeType { get; init; }
    public IReadOnlyList<ScheduleDay> ServiceChargeSchedule { get; init; } = [];

    public bool LargePartyFeeEnabled { get; init; }
    public double? LargePartyFeeMinGuests { get; init; }
    public double? LargePartyFeePercent { get; init; }

    public IReadOnlyList<ScheduledDiscount> ScheduledDiscounts { get; init; } = [];
    public MenuPeriodOverride? MenuPeriodOverride { get; init; }
}

/// A custom order type stamped over a built-in base type.
public sealed record PosCustomOrderType(string Id, string Name, string Base, bool Active = true);

/// One choice the rail pill shows its open list for, a built-in base, or a custom type stamped over the base.
public sealed record PosOrderTypeChoice(string Base, PosCustomOrderType? Custom);
