using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Business.Menu;

/// <summary>
/// Core of the "Под рукой" menu screen, no UI. Each row of the screen
/// sends one edit — "set the price", "toggle the stoplist". The edit is
/// committed at the moment of the action, so three things matter here:
///
/// 1. Where "now" lives: terms and countdowns are computed in the place's
///    timezone.
/// 2. What a mistaken tap costs: the pending edit is a description of the
///    unlanded save that can be undone with its inverse.
/// 3. What "the other locations" mean for a dish with per-location prices
///    and stoplists.
/// </summary>
public static class MenuQuick
{
    /// <summary>
    /// The hour at which a dish stopped "until tomorrow" comes back.
    /// </summary>
    public const int TomorrowHour = 6;

    /// <summary>The guard: a new price at least this many times the old one is a big change.</summary>
    public const double BigChangeUp = 2;

    /// <summary>The guard, down: a new price at most this part of the old one is a big change.</summary>
    public const double BigChangeDown = 0.5;

    /// <summary>
    /// The ceiling on a price. Anything above is not a price, and the
    /// field says no right there.
    /// </summary>
    public const double MaxPrice = 10_000_000;

    /// <summary>
    /// How long a pending edit stands. Whatever has not landed by then is
    /// dropped.
    /// </summary>
    public const long PendingTtlMs = 5 * 60 * 1000;

    /// <summary>
    /// For how long after the save a fresh read is not taken as the landing
    /// of the pending edit: until then the edit stays overlaid.
    /// </summary>
    public const long SettleMs = 20_000;

    /// <summary>
    /// A write of a PENDING edit is not sent before this much time has
    /// passed since the last one.
    /// </summary>
    public const long PriceWriteGapMs = 12_000;

    /// <summary>
    /// «Now» in Unix ms — where the caller passes a fixed one (tests),
    /// otherwise the clock.
    /// </summary>
    private static long Now(long? nowMs) => nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// How long until the next PENDING write may go: zero when nothing was
    /// written yet or the gap has passed.
    /// </summary>
    public static long PriceWriteDelay(long? lastWriteMs, long? nowMs = null) =>
        lastWriteMs is null ? 0 : Math.Clamp(lastWriteMs.Value + PriceWriteGapMs - Now(nowMs), 0, PriceWriteGapMs);

    /// <summary>
    /// What the fresh read tells about the price of a pending edit: the
    /// same as pending = landed, the old one = Reverted, anything else =
    /// Foreign.
    /// </summary>
    public enum PriceLanding
    {
        /// <summary>Equals the pending price, the echo is confirmation.</summary>
        Ok,

        /// <summary>Landed, but quietly — back at the old price.</summary>
        Reverted,

        /// <summary>Foreign: someone else's or nobody's change.</summary>
        Foreign,
    }

    /// <summary>
    /// The fresh landing price for the dish at the pending edit's location:
    /// the per-location one if the dish has a positive one there, the canon
    /// one otherwise — the same rule EffectivePrice lives by.
    /// </summary>
    public static PriceLanding PriceLandingOf(
        double? canonPrice,
        IReadOnlyDictionary<string, double> canonLocationPrices,
        PendingEdit edit,
        double? before)
    {
        // The per-location price counts only when it is positive; a zero or negative entry falls
        // back to the canon price, as EffectivePrice does, so both sides of the comparison use one
        // rule.
        double? landed = edit.PriceLoc is { } loc && canonLocationPrices.TryGetValue(loc, out var locPrice)
            && locPrice > 0
            ? locPrice
            : canonPrice;
        // Ok is checked before Reverted, so an edit whose price equals the old one reads as
        // landed, not reverted.
        return SamePrice(landed, edit.Price) ? PriceLanding.Ok
            : SamePrice(landed, before) ? PriceLanding.Reverted
            : PriceLanding.Foreign;
    }

    // ---- clock --------------------------------------------------------------

    /// <summary>The place's zone; an unknown or invalid one falls back to the local zone.</summary>
    public static TimeZoneInfo ZoneOf(string? tz)
    {
        if (!string.IsNullOrWhiteSpace(tz))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(tz);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // unknown zone: the local one below
            }
        }

        // An unset or unknown zone gives the machine's zone, so terms then follow the server
        // clock.
        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// «2026-06-01T05:58:19.675000000Z» → DateTimeOffset. The until is
    /// compared as a MOMENT, never as a string. A value without an offset
    /// is taken as UTC. Unparsable = null, it doesn't throw.
    /// </summary>
    private static readonly Regex IsoStart = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}", RegexOptions.CultureInvariant);

    /// <summary>
    /// The regex demands a leading "yyyy-MM-ddTHH:mm" before TryParse, so looser forms that
    /// TryParse would accept give null.
    /// </summary>
    public static DateTimeOffset? ParseInstant(string? s) =>
        string.IsNullOrWhiteSpace(s)
        || !IsoStart.IsMatch(s)
        || !DateTimeOffset.TryParse(
            s,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var at)
            ? null
            : at.ToUniversalTime();

    /// <summary>
    /// An instant as the wire sends it: «2026-06-13T06:00:00.000Z» — UTC,
    /// milliseconds only when there are any. Every constructed until is
    /// written in this format (and parsed back through <see cref="ParseInstant"/>).
    /// </summary>
    public static string FormatInstant(DateTimeOffset at)
    {
        var u = at.ToUniversalTime();
        // Milliseconds are written only when non-zero, so whole-second untils keep the short form.
        return u.Millisecond == 0
            ? u.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : u.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Which canned term the given until is: no until is «until cancelled»,
    /// otherwise the term whose until (see <see cref="UntilFor"/>) is the
    /// same moment. Anything else is null — the row shows the moment itself
    /// without naming a term the dish doesn't have. <paramref name="nowMs"/>
    /// fixes the day the terms are counted from.
    /// </summary>
    public static StopTerm? TermOf(string? until, string? tz, long? nowMs = null)
    {
        if (string.IsNullOrWhiteSpace(until))
        {
            return StopTerm.UntilCancel;
        }

        if (ParseInstant(until) is not { } target)
        {
            return null;
        }

        foreach (var t in StopTerms.All)
        {
            // Both sides are parsed into moments, so "…06:00:00Z" and "…06:00:00.000Z" match. The
            // terms are rebuilt from today, so a next-morning until set yesterday no longer
            // matches and yields null.
            if (ParseInstant(UntilFor(t, tz, nowMs)) == target)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// The until of a canned term as an iso string: none for «until
    /// cancelled», 23:59:59 today for the end of the day, otherwise
    /// tomorrow at <see cref="TomorrowHour"/> — in the place's zone.
    /// </summary>
    public static string UntilFor(StopTerm term, string? tz, long? nowMs = null)
    {
        if (term == StopTerm.UntilCancel)
        {
            return null;
        }

        var zone = ZoneOf(tz);
        var today = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(Now(nowMs)), zone).Date;
        // At 22:00 local on 12 June, EndOfDay gives 12 June 23:59:59 local and the next-morning
        // term gives 13 June 06:00 local, both written in UTC.
        return FormatInstant(LocalToUtc(
            term == StopTerm.EndOfDay ? today.Add(new TimeSpan(23, 59, 59)) : today.AddDays(1).AddHours(TomorrowHour), zone));
    }

    /// <summary>
    /// Place's local civil date-time to the instant: an invalid one (inside
    /// a forward clock jump) moves an hour ahead.
    /// </summary>
    private static DateTimeOffset LocalToUtc(DateTime local, TimeZoneInfo zone)
    {
        // ConvertTimeToUtc rejects a Local or Utc kind paired with another zone, so the kind is
        // cleared first.
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A time inside a forward jump makes ConvertTimeToUtc throw; shifting it an hour turns
        // 02:30 on a skipped hour into 03:30.
        if (zone.IsInvalidTime(wall))
        {
            wall = wall.AddHours(1);
        }

        return new(TimeZoneInfo.ConvertTimeToUtc(wall, zone), TimeSpan.Zero);
    }

    /// <summary>
    /// Stoplisted at the given moment; the one check for it is
    /// MenuAvailability.IsStoplisted — always take it from there.
    /// </summary>
    private static bool Stoplisted(bool stoplist, string? until, long nowMs) =>
        MenuAvailability.IsStoplisted(stoplist, until, DateTimeOffset.FromUnixTimeMilliseconds(nowMs));

    /// <summary>
    /// The state of the stop chip; Everywhere takes priority over the stop
    /// at this location.
    /// </summary>
    public static StopState? StopStateOf(DishSummary d, string? locationId, long? nowMs = null)
    {
        var now = Now(nowMs);
        // A live global stop wins, so the chip never shows Here while the dish is stopped
        // everywhere.
        if (Stoplisted(d.Stoplist, d.StoplistUntil, now))
        {
            return new(StopScope.Everywhere, d.StoplistUntil);
        }

        if (locationId is { } loc && d.StoplistByLocation.TryGetValue(loc, out var until)
            && Stoplisted(true, until, now))
        {
            return new(StopScope.Here, until);
        }

        return null;
    }

    /// <summary>How many other locations have the dish stoplisted right now.</summary>
    public static int OtherLocalStops(DishSummary d, string? locationId, long? nowMs = null)
    {
        var now = Now(nowMs);
        // Without a location, every live local stop counts.
        return d.StoplistByLocation.Count(kv => kv.Key != locationId && Stoplisted(true, kv.Value, now));
    }

    /// <summary>
    /// The return as the stop row names it: <see cref="StopReturn"/> for the
    /// caller (no ready strings here — the client renders each shape);
    /// the culture only formats the date of a later return
    /// (d MMM: "21 июня" / "6 июня").
    /// </summary>
    public static StopReturn DescribeReturn(
        string? until,
        string? tz,
        long? nowMs = null,
        CultureInfo? culture = null)
    {
        if (ParseInstant(until) is not { } u)
        {
            return StopReturn.Open;
        }

        var zone = ZoneOf(tz);
        var at = TimeZoneInfo.ConvertTime(u, zone);
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(Now(nowMs)), zone).Date;
        // The time is always 24-hour and culture-free; only the date of a later return uses the
        // culture.
        var time = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (at.Date == today)
        {
            return StopReturn.Today(time);
        }

        if (at.Date == today.AddDays(1))
        {
            return StopReturn.Tomorrow(time);
        }

        return StopReturn.Later(at.ToString("d MMM", culture ?? CultureInfo.CurrentCulture), time);
    }

    /// <summary>When a pending edit made now expires.</summary>
    private static long Ttl(long? nowMs) => Now(nowMs) + PendingTtlMs;

    /// <summary>Stop the dish: globally, or only at this location.</summary>
    public static PendingEdit StopEdit(DishSummary d, string? locationId, StopScope scope, string? until, long? nowMs = null)
    {
        // Without a location, even a Here request becomes a global stop.
        if (scope == StopScope.Everywhere || locationId == null)
        {
            // A global stop; a local stop at this location, if any, is
            // lifted along with it.
            return new()
            {
                ItemId = d.Id,
                HasGlobalStop = true,
                Stoplist = true,
                StoplistUntil = until,
                LocalStops = locationId == null || !d.StoplistByLocation.ContainsKey(locationId)
                    ? new()
                    : new() { [locationId] = (false, null) },
                ExpiresAtMs = Ttl(nowMs),
            };
        }

        return new()
        {
            ItemId = d.Id,
            HasGlobalStop = d.Stoplist,
            Stoplist = false,
            StoplistUntil = null,
            LocalStops = new() { [locationId] = (true, until) },
            ExpiresAtMs = Ttl(nowMs),
        };
    }

    /// <summary>
    /// Return a stoplisted dish, and only in ITS scope: a local return
    /// doesn't put the dish back everywhere.
    /// </summary>
    public static PendingEdit RestoreEdit(DishSummary d, string? locationId, StopState state, long? nowMs = null)
    {
        if (state.Scope == StopScope.Everywhere || locationId == null)
        {
            // A global return carries no local entries; stops at single locations stay.
            return new()
            {
                ItemId = d.Id,
                HasGlobalStop = true,
                Stoplist = false,
                StoplistUntil = null,
                ExpiresAtMs = Ttl(nowMs),
            };
        }

        return new()
        {
            ItemId = d.Id,
            LocalStops = new() { [locationId] = (false, null) },
            ExpiresAtMs = Ttl(nowMs),
        };
    }

    /// <summary>
    /// The price the row shows: the location's own positive price if it
    /// has one, the canonical one otherwise.
    /// </summary>
    public static double? EffectivePrice(DishSummary d, string? locationId) =>
        locationId != null && d.LocationPrices.TryGetValue(locationId, out var p) && p > 0
            ? p
            : d.Price;

    /// <summary>
    /// True when this location has its own price and the dish has prices
    /// for more than one location — then an edit here changes only this
    /// location's price.
    /// </summary>
    public static bool PriceIsLocationOnly(DishSummary d, string? locationId) =>
        locationId != null && d.LocationPrices.ContainsKey(locationId) && d.LocationPrices.Count > 1;

    /// <summary>
    /// New price. <paramref name="price"/> is an already valid value.
    /// </summary>
    public static PendingEdit PriceEdit(DishSummary d, string? locationId, double price, long? nowMs = null) =>
        new() { ItemId = d.Id, HasPrice = true, Price = price, PriceLoc = locationId, ExpiresAtMs = Ttl(nowMs) };

    /// <summary>
    /// A dish with a single location price that matched the old canonical
    /// price: when the canonical price changes and the location map is
    /// left as it was, the location price follows the new price, otherwise
    /// the stale one would be restored. A location price that already
    /// differed from the old canonical one is left alone.
    /// </summary>
    public static IReadOnlyDictionary<string, double> MirrorSingleLocationPrice(
        double? oldPrice,
        double? newPrice,
        IReadOnlyDictionary<string, double> oldLoc,
        IReadOnlyDictionary<string, double> newLoc)
    {
        // Mirroring happens only when a price is set, it actually changed, the map is untouched
        // and holds exactly one entry.
        if (newPrice is not { } price
            || SamePrice(oldPrice, newPrice)
            || !SameMap(newLoc, oldLoc)
            || newLoc.Count != 1)
        {
            return newLoc;
        }

        var (location, old) = newLoc.First();
        // The location price diverged — someone set it on purpose.
        if (oldPrice is { } o && !SamePrice(old, o))
        {
            return newLoc;
        }

        // Old price 450, map {a: 450}, new price 500: the map becomes {a: 500}.
        return new Dictionary<string, double> { [location] = price };
    }

    /// <summary>
    /// The location price maps are the same: same keys and exactly the same
    /// values.
    /// </summary>
    private static bool SameMap(IReadOnlyDictionary<string, double> a, IReadOnlyDictionary<string, double> b)
    {
        // Values are compared exactly, without the 0.005 tolerance of SamePrice.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var w) && w.Equals(kv.Value));
    }

    /// <summary>
    /// The inverse edit, taken from the dish as it is before the edit:
    /// the same fields the edit touches, back to their current values.
    /// </summary>
    public static PendingEdit Inverse(DishSummary d, PendingEdit edit, long? nowMs = null) =>
        new()
        {
            ItemId = d.Id,
            HasPrice = edit.HasPrice,
            Price = EffectivePrice(d, edit.PriceLoc),
            PriceLoc = edit.PriceLoc,
            HasGlobalStop = edit.HasGlobalStop,
            Stoplist = d.Stoplist,
            StoplistUntil = d.StoplistUntil,
            LocalStops = edit.LocalStops.Keys.ToDictionary(
                loc => loc,
                loc => (d.StoplistByLocation.ContainsKey(loc),
                    d.StoplistByLocation.TryGetValue(loc, out var u) ? u : null)),
            ExpiresAtMs = Ttl(nowMs),
        };

    /// <summary>
    /// Edit → the updates JSON. A price at a location the dish has a price
    /// for is sent as the whole <c>locationPrices</c> map with that
    /// location's value replaced; with a single location the bare price
    /// goes along. Otherwise the bare price is sent.
    /// </summary>
    public static JsonObject UpdatesOf(PendingEdit p, IReadOnlyDictionary<string, double> canonLocationPrices = null)
    {
        // Without a map, every price edit goes the bare-price way.
        var locationPrices = canonLocationPrices ?? new Dictionary<string, double>();
        var u = new JsonObject();
        if (p.HasPrice
            && p.PriceLoc is { } priceLoc
            && p.Price is { } multiPrice
            && locationPrices.ContainsKey(priceLoc))
        {
            var map = new JsonObject();
            foreach (var (key, val) in locationPrices)
            {
                // The whole map goes out; the other locations carry their current values, so only
                // this one changes.
                map[key] = key == priceLoc ? multiPrice : val;
            }

            u["locationPrices"] = map;
            // With one location, the canon price goes along, as Apply does.
            if (locationPrices.Count == 1)
            {
                u["price"] = multiPrice;
            }
        }
        else if (p.HasPrice)
        {
            // A null price is sent as JSON null, which MergeUpdates takes as removing the key.
            u["price"] = p.Price is { } price ? JsonValue.Create(price) : null;
        }

        if (p.HasGlobalStop)
        {
            u["stoplist"] = p.Stoplist;
            // A lifted stop sends a null until, so no stale term stays behind.
            u["stoplistUntil"] = p.Stoplist ? p.StoplistUntil : null;
        }

        if (p.LocalStops.Count > 0)
        {
            var map = new JsonObject();
            foreach (var (loc, (stoplisted, until)) in p.LocalStops)
            {
                if (!stoplisted)
                {
                    // A null entry lifts the stop at that location in MergeStoplistByLocation.
                    map[loc] = null;
                    continue;
                }

                var entry = new JsonObject();
                // An empty entry object is a stop with no end time.
                if (until is not null)
                {
                    // Missing until = until the owner switches it off herself.
                    entry["until"] = until;
                }

                map[loc] = entry;
            }

            u["stoplistByLocation"] = map;
        }

        return u;
    }

    /// <summary>
    /// Updates applied over a copy of the base: a null value removes the
    /// key, the per-location stoplist is merged location by location.
    /// </summary>
    public static JsonObject MergeUpdates(JsonObject @base, JsonObject updates)
    {
        // The clone leaves the base untouched. A JsonNode can have only one parent, so each value
        // is cloned before it is attached.
        var merged = (JsonObject)@base.DeepClone();
        foreach (var (key, value) in updates)
        {
            // The per-location stoplist is patched entry by entry instead of replaced. A
            // non-object value falls through to plain set or remove.
            if (key == "stoplistByLocation" && value is JsonObject byLocation)
            {
                merged[key] = MergeStoplistByLocation(merged[key] as JsonObject, byLocation);
                continue;
            }

            if (value == null)
            {
                merged.Remove(key);
            }
            else
            {
                merged[key] = value.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>
    /// The per-location stoplist with the patch over a copy of it: a null
    /// entry lifts the stop at that location.
    /// </summary>
    public static JsonObject MergeStoplistByLocation(JsonObject? current, JsonObject patch)
    {
        var merged = current?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var (loc, entry) in patch)
        {
            if (entry == null)
            {
                merged.Remove(loc);
            }
            else
            {
                merged[loc] = entry.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>Up to eight digits, a dot and up to two decimals.</summary>
    private static readonly Regex PriceRe = new(@"^[0-9]{1,8}(\.[0-9]{0,2})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The typed price: spaces (also non-breaking ones) dropped, a comma
    /// taken as the decimal point; null when it is not a price or above
    /// <see cref="MaxPrice"/>.
    /// </summary>
    public static double? ParsePrice(string? text)
    {
        // "1 250,50" with normal, non-breaking or narrow spaces becomes "1250.50", which parses to
        // 1250.5.
        var s = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace(',', '.');
        // The regex allows a trailing dot ("12." is 12) and up to 99 999 999.99; the MaxPrice
        // check below narrows that.
        if (s.Length == 0 || !PriceRe.IsMatch(s))
        {
            return null;
        }

        // Only a decimal point is allowed, no sign or exponent, so negatives never reach the range
        // check.
        if (!double.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var price))
        {
            return null;
        }

        return double.IsNaN(price) || price < 0 || price > MaxPrice ? null : price;
    }

    /// <summary>
    /// How risky the new price is against the old one: the same, zero, a
    /// big change (by <see cref="BigChangeUp"/> / <see cref="BigChangeDown"/>)
    /// or fine.
    /// </summary>
    public static PriceRisk PriceRiskOf(double? old, double @new)
    {
        // Same is checked first, so zero to zero is Same, not Zero.
        if (old is { } o && Math.Abs(o - @new) < 0.005)
        {
            return PriceRisk.Same;
        }

        if (@new == 0)
        {
            return PriceRisk.Zero;
        }

        // Without a positive old price there is no ratio, so any non-zero new price is Ok.
        if (old is not { } before || before <= 0)
        {
            return PriceRisk.Ok;
        }

        var ratio = @new / before;
        // 450 to 900 is a ratio of 2, BigChange(100); 450 to 225 is 0.5, BigChange(-50); 450 to
        // 800 is Ok.
        return ratio >= BigChangeUp || ratio <= BigChangeDown
            ? PriceRisk.BigChange(PercentChange(before, @new))
            : PriceRisk.Ok;
    }

    /// <summary>The change in whole percent, rounded half up; 0 without a positive old price.</summary>
    public static int PercentChange(double old, double @new) =>
        old <= 0 ? 0 : (int)Math.Floor((@new - old) / old * 100 + 0.5);

    /// <summary>A number without trailing zeros: «450», «4.5», «4.75».</summary>
    public static string FormatNumber(double v) =>
        v % 1 == 0 && Math.Abs(v) < 1e15
            ? ((long)v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.00", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// The dish with the pending edit applied. A price at a location the
    /// dish has a price for changes only that location (and the canonical
    /// price too when it is the only location); otherwise the canonical
    /// price changes.
    /// </summary>
    public static DishSummary Apply(DishSummary d, PendingEdit p)
    {
        // Copies are edited, so the loaded dish stays as read.
        var nowStops = new Dictionary<string, string>(d.StoplistByLocation);
        foreach (var (loc, (stoplisted, until)) in p.LocalStops)
        {
            if (stoplisted)
            {
                nowStops[loc] = until;
            }
            else
            {
                nowStops.Remove(loc);
            }
        }

        double? price = d.Price;
        var locationPrices = d.LocationPrices;
        if (p.HasPrice)
        {
            if (p.PriceLoc is { } priceLoc && p.Price is { } shown && locationPrices.ContainsKey(priceLoc))
            {
                // A new map is built with that location's price replaced.
                locationPrices = new Dictionary<string, double>(locationPrices) { [priceLoc] = shown };
                if (locationPrices.Count == 1)
                {
                    price = shown;
                }
            }
            else
            {
                price = p.Price;
            }
        }

        return d with
        {
            Price = price,
            LocationPrices = locationPrices,
            Stoplist = p.HasGlobalStop ? p.Stoplist : d.Stoplist,
            StoplistUntil = p.HasGlobalStop ? p.StoplistUntil : d.StoplistUntil,
            StoplistByLocation = nowStops,
        };
    }

    /// <summary>
    /// The pending edit landed: the fresh read shows exactly what it asked
    /// for.
    /// </summary>
    public static bool Satisfied(DishSummary d, PendingEdit p)
    {
        if (p.HasPrice && !SamePrice(EffectivePrice(d, p.PriceLoc), p.Price))
        {
            return false;
        }

        if (p.HasGlobalStop)
        {
            // The until is compared only for a stop; a lifted stop matches whatever until remains.
            if (d.Stoplist != p.Stoplist || p.Stoplist && d.StoplistUntil != p.StoplistUntil)
            {
                return false;
            }
        }

        foreach (var (loc, (stoplisted, until)) in p.LocalStops)
        {
            // The presence of a stop at the location must match before its until is compared.
            if (d.StoplistByLocation.TryGetValue(loc, out var u) != stoplisted)
            {
                return false;
            }

            if (stoplisted && u != until)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Prices within 0.005 count as equal, so 450.004 and 450 match. Two nulls match; a null and a
    /// number never do.
    /// </summary>
    private static bool SamePrice(double? a, double? b) =>
        a is { } x && b is { } y ? Math.Abs(x - y) < 0.005 : a == null && b == null;

    /// <summary>
    /// The loaded menu with every pending edit overlaid, plus the pending
    /// set without the expired ones and those that landed. An edit counts
    /// as landed only once SettleMs have passed since it was made; until
    /// then it stays overlaid even when the read already shows it.
    /// Pending edits for dishes not in the menu are kept until they expire.
    /// </summary>
    public static (IReadOnlyList<CategorySummary> Categories, IReadOnlyDictionary<string, PendingEdit> Pending) Overlay(
        IReadOnlyList<CategorySummary> loaded,
        IReadOnlyDictionary<string, PendingEdit> pending,
        long? nowMs = null)
    {
        // With nothing pending, the loaded lists are returned as they are, without copying.
        if (pending.Count == 0)
        {
            return (loaded, pending);
        }

        var now = Now(nowMs);
        var keep = new Dictionary<string, PendingEdit>();
        var seen = new HashSet<string>();
        var categories = loaded.Select(c => c with
        {
            Items = c.Items.Select(d =>
            {
                if (!pending.TryGetValue(d.Id, out var p))
                {
                    return d;
                }

                seen.Add(d.Id);
                // An edit made at 0 whose echo is read at 15 000 ms stays overlaid; from 20 000 ms
                // a matching read drops it.
                var settled = now - p.CreatedAtMs >= SettleMs;
                // An expired edit is dropped whether or not it landed, so the read shows as it is.
                if (p.ExpiresAtMs <= now || (settled && Satisfied(d, p)))
                {
                    return d;
                }

                keep[d.Id] = p;
                return Apply(d, p);
            }).ToList(),
        }).ToList();
        // Dishes absent from this read keep their edits until expiry; they could not be checked
        // for landing.
        foreach (var (id, p) in pending)
        {
            if (!seen.Contains(id) && p.ExpiresAtMs > now)
            {
                keep[id] = p;
            }
        }

        return (categories, keep);
    }
}
