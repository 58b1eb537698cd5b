using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Courier;

namespace Garvora.Business.Delivery;

/// <summary>A stop's coordinates + human label — the Build-clock destination pin on the dispatcher's
/// courier map (the third pin onto one live map core).</summary>
/// <param name="OrderId">The order the pin is for.</param>
/// <param name="OrderNumber">The number badge the map pin shows (`#14`); null → id-tail fallback.</param>
/// <param name="Lat">Latitude (null = no wire coordinate). Finite [-90,90] & (0,0)→null, NEVER FABRICATED.</param>
/// <param name="Lng">Longitude (null = no wire coordinate).</param>
/// <param name="Address">The droppoff address line (sheet + map popup caption).</param>
public sealed record OrderDestination(
    string OrderId,
    int? OrderNumber,
    double? Lat,
    double? Lng,
    string? Address)
{
    /// <summary>A real pin only with BOTH coordinates (the .mono rule 3 on the map tier).</summary>
    public bool HasPoint => Lat.HasValue && Lng.HasValue && (Lat != 0 || Lng != 0);
}

/// <summary>Decoder + pure selectors for cgi-courier /presence (docs/Courier/ENDPOINTS.md §2) — the
/// dispatcher's live "where's my rider" read model. Host-pure and PURE over bytes per
/// .arch/server-data-flow-standard.md; the map pins and the SOS banner are selectors over this snapshot,
/// never network.</summary>
public static class CouriersCodec
{
    /// <summary>Endpoint path (cgi-courier §2; dispatcher-gated server-side).</summary>
    public const string Path = "/courier/presence";

    /// <summary>Foreground poll cadence in ms (ENDPOINTS.md §2: 15–30 s — the app's own default).</summary>
    public const long PollMs = 15000;

    /// <summary>Hard cap on the destinations we ever send.</summary>
    public const int MaxDestinations = 20;

    /// <summary>Map a wire state → <see cref="CourierState"/>; absent/unknown/typo → Offline, defended.</summary>
    public static CourierState StateOf(string? v)
    {
        // Null becomes "", and trimming plus lowercasing lets " LIVE " map to Live; every other
        // value falls to Offline.
        switch ((v ?? "").Trim().ToLowerInvariant())
        {
            case "live": return CourierState.Live;
            case "on-shift": return CourierState.OnShift;
            case "on-break": return CourierState.OnBreak;
            case "seen": return CourierState.Seen;
            default: return CourierState.Offline;
        }
    }

    /// <summary>Presence-poll URI — the location rides ITS key (server-owned; the dispatcher may name
    /// several alongside orders.read / coupons.write).</summary>
    public static string Query(string locationId, string? brand)
    {
        var q = "/courier/presence?locationId=" + Uri.EscapeDataString(locationId);
        // A blank brand is left off the query; the location id is always sent, escaped.
        if (!string.IsNullOrWhiteSpace(brand)) q += "&brand=" + Uri.EscapeDataString(brand.Trim());
        return q;
    }

    /// <summary>A string member, trimmed, or null.</summary>
    private static string? Str(JsonObject? o, string k)
        => o?[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>A numeric member (number or numeric string), or null — NEVER substituted with a default.</summary>
    private static double? Num(JsonObject? o, string k)
    {
        if (o?[k] is not JsonValue v) return null;
        // A non-finite number yields null. A numeric string is parsed with invariant culture, so
        // "51.5" works and "51,5" yields null.
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? d : null;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && double.IsFinite(p) ? p : null;
    }

    /// <summary>A boolean member, or null when absent (caller defends per state).</summary>
    private static bool? Bool(JsonObject? o, string k)
        => o?[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>A usable coordinate — finite, in range, and not the (0,0) Null Island false position.</summary>
    public static (double Lat, double Lng)? Point(double? lat, double? lng)
    {
        if (lat is not { } la || lng is not { } ln) return null;
        // Out-of-range values reject the whole pair, so a row never carries a latitude without its
        // longitude.
        if (la < -90 || la > 90 || ln < -180 || ln > 180) return null;
        // Only the exact (0,0) pair is rejected; a point with just one zero axis is kept.
        if (la == 0 && ln == 0) return null;
        return (la, ln);
    }

    /// <summary>Decode a /presence envelope. Tolerant per .arch/unified-clock.md rule 4.</summary>
    public static CouriersSnapshot Parse(JsonObject? o, string locationId, long nowMs)
    {
        var rows = new List<CourierRow>();
        // A missing or non-array `couriers` gives an empty snapshot instead of throwing; the same
        // applies to `orders` below.
        var arr = o?["couriers"] as JsonArray ?? new JsonArray();
        foreach (var node in arr)
        {
            if (node is not JsonObject m) continue;
            var sub = Str(m, "sub");
            // Rows without a sub are dropped, since sub is the sort tie-break and the map pin id.
            if (sub is null) continue;
            var state = StateOf(Str(m, "state"));
            var pt = Point(Num(m, "lat"), Num(m, "lng"));
            var refs = new List<CourierOrderRef>();
            var ords = m["orders"] as JsonArray ?? new JsonArray();
            foreach (var n in ords)
            {
                if (n is not JsonObject ro) continue;
                var oid = Str(ro, "orderId");
                // Order refs without an orderId are dropped. A missing domain becomes "", which
                // later keeps the ref out of MissingDestinations.
                if (oid is null) continue;
                refs.Add(new CourierOrderRef(oid, Str(ro, "domain") ?? "", Str(ro, "status") ?? "", Str(ro, "pickedUpAt")));
            }
            // The wire's `online` (cgi-courier StateService) is the load-bearing field: a courier PANEL
            // long-poll holds up to 30 s without touching lastSeenMs, so a courier milliseconds from dark
            // reads at the top of /presence labelled Live (the 2026-07-25 field report). The derived
            // category is only a DEFENDED FALLBACK for a pre-`online` deploy; when the wire tells us,
            // trust the wire — a presence lying about `online` is a server bug to fix THERE, not here
            // (rule 3 never-fabricate). Both surfaces share this gate: the banner line and the map pin.
            var wireOnline = Bool(m, "online");
            // When the wire sends `online` it always wins; only when it is absent is it derived
            // from state, and then Seen and Offline count as off duty.
            var online = wireOnline ?? state is CourierState.Live or CourierState.OnShift or CourierState.OnBreak;
            // The HEADLINE collapse: a 0-LIVE header beside a forming/offered row came
            // from the pair-stage DERIVED FALLBACK — `offered`/`forming`/`pairing` sit past `event`,
            // so a server without the `available` field derived those rows offline even
            // online. Own the rule from the wire: `available` is server-computed (= state `free`, which is
            // only ever returned while online), so trust it when present, else derive from the ONE
            // vocabulary the server shares. Same wire-trust discipline as `online` above; locks the
            // dup-bug class (the DS applies a RESOLVED flag — its duplicate online∧pairing tie-break was
            // unreachable with every pairing row false… until now).
            var available = Bool(m, "available") ?? state is CourierState.Live or CourierState.OnShift;
            // Availability is ANDed with online here, so a row is never available while offline,
            // whichever source each flag came from. A negative ageSec clamps to 0, the order count
            // is never below the refs actually listed (activeOrders 1 with 3 refs gives 3), and a
            // missing or non-object `sos` reads as no alert.
            rows.Add(new CourierRow(
                sub,
                Str(m, "name") ?? "",
                state,
                online,
                available && online,
                pt?.Lat,
                pt?.Lng,
                Str(m, "at"),
                (int?)Num(m, "ageSec") is { } a ? Math.Max(0, a) : null,
                Math.Max(0, Math.Max((int)(Num(m, "activeOrders") ?? 0), refs.Count)),
                refs,
                Bool(m["sos"] as JsonObject, "active") ?? false));
        }
        // A missing, zero or negative freshSec falls back to 120; a fractional value truncates, so
        // 45.9 becomes 45.
        var fresh = Num(o, "freshSec") is { } fs && fs > 0 ? (int)fs : 120;
        // The wire's locationId wins over the requested one; rows are sorted once here so every
        // consumer sees the same order.
        return new CouriersSnapshot(Str(o, "locationId") ?? locationId, SortRows(rows), fresh, nowMs);
    }

    /// <summary>The PANEL's own ordering (ENDPOINTS.md §2): SOS → on duty → named → sub.</summary>
    public static IReadOnlyList<CourierRow> SortRows(IEnumerable<CourierRow> rows)
        => rows.OrderByDescending(r => r.SosActive).ThenByDescending(r => r.Online)
               .ThenBy(r => r.Name.ToLowerInvariant(), StringComparer.Ordinal)
               .ThenBy(r => r.Sub, StringComparer.Ordinal).ToList();

    /// <summary>A row's age RIGHT NOW: the wire's last-seen age (carried from `snapshotAtMs`, defensed
    /// against a zero-order pre-first-poll `updatedAt: null` — rule 3, absent = "—" not "0s") plus the
    /// wall time since the snapshot — so a row that stops refreshing visibly ages between polls.</summary>
    public static int? AgeNowSec(CourierRow row, long snapshotAtMs, long nowMs)
    {
        var age = row.AgeSec;
        if (age is null && row.At is { } at
            && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
            age = Math.Max(0, (int)((snapshotAtMs - dt.ToUnixTimeMilliseconds()) / 1000));
        // Example: ageSec 40 and a snapshot taken 12,500 ms ago gives 40 + 12 = 52. With neither
        // ageSec nor a parsable `at`, the result stays null rather than 0.
        return age is { } a ? a + Math.Max(0, (int)((nowMs - snapshotAtMs) / 1000)) : null;
    }

    /// <summary>Wall-clock age of the whole snapshot — the staleness meter over the unified clock.</summary>
    public static int SnapshotAgeSec(CouriersSnapshot s, long nowMs)
        => Math.Max(0, (int)((nowMs - s.FetchedAtMs) / 1000));

    /// <summary>Dispatch targets among feed orders: delivery · open · placed but unassigned, OLDEST first
    /// (the unified queue standard — `updatedAt → sessionStart` is `.garvora/standards/clock.md` §"Selector
    /// keys" for anything "oldest") AT LOCATION GRAIN
    /// (Platform §April-10 — the express-cross-store paper-walk core: a hoagie crew assigns only their own
    /// store's work; the dispatcher works all).</summary>
    public static IReadOnlyList<OrderSummary> Assignable(IEnumerable<OrderSummary> feed, string locationId)
        => feed.Where(o => o.LocationId == locationId)
               .Where(o => CourierAssignment.IsOwnDeliveryOrder(o.Source, o.OrderType) && CourierAssignment.CourierOrderClaimable(o.Status))
               .Where(o => string.IsNullOrWhiteSpace(o.CourierSub))
               .OrderBy(o => o.UpdatedAt ?? o.SessionStart ?? "", StringComparer.Ordinal).ToList();

    /// <summary>A plain-language order label from the feed (`#14`) when known, else the home-tier
    /// droppoff number, else a short id tail (never the raw hyphenated id).</summary>
    public static string OrderLabel(string orderId, IEnumerable<OrderSummary> feed, OrderDestination? dest)
    {
        // The feed number wins when it is positive, then the destination's; a 0 or negative number
        // from either source is ignored. Ids match case-insensitively.
        int? n = feed.FirstOrDefault(o => string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase))?.OrderNumber
            is { } fn && fn > 0 ? fn : dest?.OrderNumber is { } dn && dn > 0 ? dn : null;
        // Fallback keeps the last four characters: "a1b2-c3d4" gives "#c3d4", and an id of four
        // characters or fewer is shown whole.
        return n is { } v ? "#" + v.ToString(CultureInfo.InvariantCulture)
            : "#" + (orderId.Length <= 4 ? orderId : orderId[^4..]);
    }

    /// <summary>The destination payload embedded in a canonical order document (§3.5). Unparsable /
    /// absent coordinates → null inside (the resolver defends a non-finite/(0,0) value again).</summary>
    public static OrderDestination DestinationOf(string orderId, JsonObject? canon)
    {
        var d = canon?["delivery"] as JsonObject;
        var pt = Point(Num(d, "lat"), Num(d, "lng"));
        // orderNumber may arrive as an integer, a fractional number (truncated, 14.7 gives 14) or
        // a numeric string; anything else leaves it null.
        int? n = canon?["orderNumber"] is JsonValue v
            ? (v.TryGetValue<int>(out var i) ? i
                : v.TryGetValue<double>(out var f) ? (int)f
                : v.TryGetValue<string>(out var s) && int.TryParse(s, out var p) ? p
                : null)
            : null;
        // Coordinates are stored only as a validated pair; the address is trimmed, and blank
        // becomes null.
        return new OrderDestination(orderId, n, pt?.Lat, pt?.Lng, Str(d, "address"));
    }

    /// <summary>Typed-model overload — the loaded working order (caller's job to pick the working
    /// document, ENDPOINTS §6). The model is the decoded canonical document, so this yields the same
    /// number/coordinates/address the JsonObject overload reads off the wire (home-tier `getOrder`).</summary>
    public static OrderDestination DestinationOf(string orderId, OrderFile? canon)
    {
        // The typed overload applies the same Point filter, so both overloads drop coordinates by
        // the same rules.
        var pt = Point(canon?.Delivery?.Lat, canon?.Delivery?.Lng);
        return new OrderDestination(orderId, canon?.OrderNumber, pt?.Lat, pt?.Lng,
            string.IsNullOrWhiteSpace(canon?.Delivery?.Address) ? null : canon!.Delivery!.Address!.Trim());
    }

    /// <summary>The trips whose orderId has NO destination in hand yet — the resolver's shopping list
    /// (deduped by orderId, capped at <see cref="MaxDestinations"/> in carried order). Trips with no
    /// domain (pre-sos/v1 server) are never resolvable and never listed.</summary>
    public static IReadOnlyList<CourierOrderRef> MissingDestinations(
        CouriersSnapshot s, IReadOnlyDictionary<string, OrderDestination> known)
        => s.Couriers.SelectMany(c => c.Orders)
            .Where(o => !string.IsNullOrWhiteSpace(o.Domain) && !known.ContainsKey(o.OrderId))
            .DistinctBy(o => o.OrderId).Take(MaxDestinations).ToList();

    /// <summary>Every map pin of a tick: venue (when set) · carrying riders at their last wire position ·
    /// droppoff pins for the shown stops — each adapter renders its own gallery vocabulary (iOS Map
    /// elements, Android osmdroid markers; both retired WebViews share one Leaflet host
    /// section, so no surface renders this list anymore).</summary>
    public static IReadOnlyList<CourierMapPoint> MapPoints(
        CouriersSnapshot? s,
        (double Lat, double Lng)? venue,
        string venueLabel,
        IReadOnlyDictionary<string, OrderDestination> destinations,
        IReadOnlyList<OrderSummary> feed)
    {
        var pins = new List<CourierMapPoint>();
        // No venue, no venue pin; when set it is always the first pin.
        if (venue is var (vlat, vlng)) pins.Add(new CourierMapPoint("venue", CourierMapPoint.Kinds.Venue, vlat, vlng, venueLabel));
        foreach (var r in s?.Couriers ?? [])
        {
            // Riders without a position get no pin; a blank name shows the scooter glyph as the
            // label.
            if (r.Lat is { } la && r.Lng is { } ln)
                pins.Add(new CourierMapPoint("courier:" + r.Sub, CourierMapPoint.Kinds.Courier, la, ln, string.IsNullOrWhiteSpace(r.Name) ? "🛵" : r.Name, r.State, r.Sub));
            foreach (var o in r.Orders)
                if (destinations.TryGetValue(o.OrderId, out var dst) && dst is { HasPoint: true })
                    pins.Add(new CourierMapPoint("order:" + o.OrderId, CourierMapPoint.Kinds.Destination, dst.Lat!.Value, dst.Lng!.Value, OrderLabel(o.OrderId, feed, dst), CourierSub: r.Sub));
        }
        // DistinctBy keeps the first pin per id, so an order listed under two riders gets one pin,
        // owned by the rider who comes first in the snapshot's order.
        return pins.DistinctBy(p => p.Id).ToList();
    }

    /// <summary>The one failure taxonomy both adapters + the CLI format from (tier ENDPOINTS §2).</summary>
    public static CouriersFailure FailureOf(int status) => status switch
    {
        0 => CouriersFailure.Offline,
        401 => CouriersFailure.Session,
        403 => CouriersFailure.Forbidden,
        404 or 405 or 501 => CouriersFailure.Unavailable,
        >= 500 => CouriersFailure.Server,
        _ => CouriersFailure.Rejected, // any other status is a rejected request, never a crash
    };

    /// <summary>Wire state → localized chip text.</summary>
    public static string StateLabel(CouriersText t, CourierState s) => s switch
    {
        CourierState.Live => t.StateLive,
        CourierState.OnShift => t.StateOnShift,
        CourierState.OnBreak => t.StateOnBreak,
        CourierState.Seen => t.StateSeen,
        _ => t.StateOffline,
    };

    /// <summary>FailureOf → the localized banner line.</summary>
    public static string FailureLabel(CouriersText t, CouriersFailure f) => f switch
    {
        CouriersFailure.Offline => t.FailOffline,
        CouriersFailure.Session => t.FailSession,
        CouriersFailure.Forbidden => t.FailForbidden,
        CouriersFailure.Unavailable => t.FailUnavailable,
        CouriersFailure.Server => t.FailServer,
        _ => t.FailRejected,
    };

    /// <summary>A rider's age → "Now" / "Nm" / "Nh" / "Nd" via the kit's strings (the kit's minutes tier —
    /// .garvora/standards/clock.md §"Tiers" — never local "n min ago"/"Last seen N min ago").</summary>
    public static string Age(CouriersText t, int sec)
        => sec < 60 ? t.AgeNow
         : sec < 3600 ? t.AgeMin.Replace("{n}", (sec / 60).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
         : sec < 86400 ? t.AgeHour.Replace("{n}", (sec / 3600).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
         : t.AgeDays.Replace("{n}", (sec / 86400).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
}
