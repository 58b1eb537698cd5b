/*
 * Turns a raw JSON settings document into lists of stations, station sets and printers, then uses
 * them to decide which stations are live and which ticket lines each one prints. ParseSettings
 * feeds the three parsers, which drop malformed entries, clamp strings and cap counts, so later
 * lookups work on bounded, normalized data. At print time, Activity uses the kitchen's active set
 * and the station schedules to split stations into live and off. PrintLines then combines that
 * result with the full preset list to route each line by its category. Printer lookup through
 * FindPrinter and PosPrinter applies any unexpired redirect through ActiveRedirect and Route. The
 * current time and local clock are passed in, and no mutable state is kept between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Kitchen stations — pure routing/normalize logic, no DB or I/O.
///
/// Routing is decided only by each line's category id.
/// </summary>
public static class KitchenStations
{
    /// <summary>
    /// Allowed codepage values; ParsePrinters replaces any value not in this list, including a
    /// missing one, with "auto".
    /// </summary>
    public static readonly IReadOnlyList<string> Codepages =
        ["auto", "utf8", "cp1251", "cp866", "georgian-academy", "georgian-ps", "georgian-expert"];

    /// <summary>
    /// Accepts only zero-padded 24-hour times from 00:00 through 23:59; Minutes relies on this
    /// exact shape when it slices fixed positions.
    /// </summary>
    private static readonly Regex HhMm = new(@"^([01]\d|2[0-3]):[0-5]\d$", RegexOptions.CultureInvariant);

    private static string Str(JsonObject o, string k) => KitchenJson.Str(o, k);
    private static string Slice(string s, int max) => s.Length <= max ? s : s[..max];
    /// <summary>
    /// Only a JSON true literal counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool IsTrue(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// RAW configured state → {stations, stationSets, stationPrinters}.
    public static Settings ParseSettings(string? json)
    {
        JsonNode? parsed = null;
        // Blank text, malformed JSON and a non-object root all leave o null, and each parser
        // returns an empty list for null, so bad input yields empty settings instead of an
        // exception.
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { parsed = JsonNode.Parse(json); } catch (JsonException) { parsed = null; }
        }
        var o = parsed as JsonObject;
        return new Settings(
            ParseStations(o?["stations"]),
            ParseStationSets(o?["stationSets"]),
            ParsePrinters(o?["stationPrinters"])
        );
    }

    public static KitchenStationSchedule? ParseSchedule(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        string s = Str(o, "from");
        string from = s is not null && HhMm.IsMatch(s) ? s : "";
        s = Str(o, "to");
        string to = s is not null && HhMm.IsMatch(s) ? s : "";
        // A window needs two valid ends and must not be empty; rejecting from == to means
        // ScheduleOpen never gets a zero-length window from this parser.
        if (from.Length == 0 || to.Length == 0 || from == to) return null;
        var days = new List<int>();
        if (o["days"] is JsonArray arr)
        {
            foreach (JsonNode? d in arr)
            {
                if (d is JsonValue v && v.GetValueKind() == JsonValueKind.Number)
                {
                    double n = KitchenJson.Dbl(v);
                    // Keeps each whole number from 1 to 7 once; values such as 2.5, 0 and 8 are
                    // dropped.
                    if (n % 1 == 0 && n >= 1 && n <= 7 && !days.Contains((int)n)) days.Add((int)n);
                }
            }
        }
        days.Sort();
        // All seven days collapse to an empty list, which ScheduleOpen treats as every day; a
        // missing or empty days array means the same.
        return new KitchenStationSchedule(days.Count == 7 ? new List<int>() : days, from, to);
    }

    /// <summary>
    /// Collects non-empty string elements in first-seen order, skipping non-strings and ordinal
    /// duplicates; with max set, only the first max unique values remain.
    /// </summary>
    private static List<string> UniqStrings(JsonNode? raw, int? max = null)
    {
        var out_ = new List<string>();
        if (raw is not JsonArray a) return out_;
        foreach (JsonNode? e in a)
        {
            if (e is JsonValue v && v.GetValueKind() == JsonValueKind.String)
            {
                string s = v.GetValue<string>() ?? "";
                if (s.Length > 0 && !out_.Contains(s)) out_.Add(s);
            }
        }
        return max is int m && out_.Count > m ? out_[..m] : out_;
    }

    public static List<KitchenStation> ParseStations(JsonNode? raw)
    {
        var result = new List<KitchenStation>();
        if (raw is not JsonArray arr) return result;
        foreach (JsonNode? e in arr)
        {
            if (e is not JsonObject o) continue;
            // The id is kept exactly as given, while the name is trimmed and cut to 60 chars; an
            // entry lacking either one is skipped.
            string id = Str(o, "id") ?? "";
            string name = Slice(KitchenLineFormat.JsTrim(Str(o, "name") ?? ""), 60);
            if (id.Length == 0 || name.Length == 0) continue;
            string locationId = Str(o, "locationId"); 
            result.Add(new KitchenStation(
                id,
                name,
                UniqStrings(o["categoryIds"]),
                locationId is { Length: > 0 } ? locationId : null,
                IsTrue(o, "fallback"),
                ParseSchedule(o["schedule"])
            ));
        }
        // Every entry is parsed before the cap is applied, and only the first 100 valid stations
        // are kept; duplicate ids are not merged.
        return result.Count <= 100 ? result : result[..100];
    }

    public static List<KitchenStationSet> ParseStationSets(JsonNode? raw)
    {
        var result = new List<KitchenStationSet>();
        if (raw is not JsonArray arr) return result;
        var activeKitchen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? e in arr)
        {
            if (e is not JsonObject o) continue;
            string id = Slice(Str(o, "id") ?? "", 40);
            string name = Slice(KitchenLineFormat.JsTrim(Str(o, "name") ?? ""), 60);
            if (id.Length == 0 || name.Length == 0) continue;
            string locationId = Str(o, "locationId");
            locationId = locationId is { Length: > 0 } ? locationId : null;
            bool active = IsTrue(o, "active");
            // Only the first active set per location stays active, and later ones are stored as
            // inactive presets. A null location is keyed as "", so at most one wildcard set is
            // active. Example: two active sets for location L leave the second inactive.
            if (active && !activeKitchen.Add(locationId ?? "")) active = false;
            result.Add(new KitchenStationSet(
                id,
                name,
                locationId,
                UniqStrings(o["stationIds"], 100),
                active
            ));
            // Reading stops after 50 valid sets; later entries are ignored.
            if (result.Count >= 50) break;
        }
        return result;
    }

    /// True when s parses as an ISO timestamp.
    private static bool ParsableDate(string? s) => s is not null && KitchenTime.TryParseIso(s, out _);

    public static List<KitchenStationPrinter> ParsePrinters(JsonNode? raw)
    {
        var result = new List<KitchenStationPrinter>();
        if (raw is not JsonArray arr) return result;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? e in arr)
        {
            if (e is not JsonObject o) continue;
            // Reads optional text fields: a missing field gives "", otherwise the value is trimmed
            // and cut to 120 chars.
            string Field(string k)
            {
                string v = Str(o, k);
                return v is null ? "" : Slice(KitchenLineFormat.JsTrim(v), 120);
            }
            string stationId = Str(o, "stationId") ?? "";
            if (stationId.Length == 0) continue;
            string sourceRaw = Str(o, "source");
            string codepageRaw = Str(o, "codepage");
            // Width is 32 only for the JSON number 32; any other value, an absent field or the
            // string "32" gives 42.
            int width = o["width"] is JsonValue wv && wv.GetValueKind() == JsonValueKind.Number && KitchenJson.Dbl(wv) == 32 ? 32 : 42;
            var cfg = new KitchenStationPrinter
            {
                StationId = stationId,
                LocationId = Field("locationId"),
                DeviceId = Field("deviceId"),
                BackupDeviceId = Field("backupDeviceId"),
                LabelDeviceId = Field("labelDeviceId"),
                Source = sourceRaw is "pos" or "kds" ? sourceRaw : "off",
                Width = width,
                Codepage = codepageRaw is not null && Codepages.Contains(codepageRaw) ? codepageRaw : "auto",
                ItemLabels = IsTrue(o, "itemLabels"),
                OtherStations = IsTrue(o, "otherStations"),
            };
            string redirect = Field("redirectDeviceId");
            // Redirect fields are read only when a redirect device is set. Timestamps that don't
            // parse as ISO become null, and names are trimmed and cut to 80 chars.
            if (redirect.Length > 0)
            {
                string until = Str(o, "redirectUntil");
                string at = Str(o, "redirectAt");
                string name = Str(o, "redirectName") is { } rn ? Slice(KitchenLineFormat.JsTrim(rn), 80) : "";
                string by = Str(o, "redirectBy") is { } rb ? Slice(KitchenLineFormat.JsTrim(rb), 80) : "";
                cfg = cfg with
                {
                    RedirectDeviceId = redirect,
                    RedirectUntil = ParsableDate(until) ? until : null,
                    RedirectName = name.Length > 0 ? name : null,
                    RedirectAt = ParsableDate(at) ? at : null,
                    RedirectBy = by.Length > 0 ? by : null,
                };
            }
            // One printer per station and location: a location-less entry keys as "*:stationId".
            // The first entry for a key wins, and later duplicates are skipped before they count
            // toward the 200 cap.
            string key = (cfg.LocationId.Length > 0 ? cfg.LocationId : "*") + ":" + cfg.StationId;
            if (!seen.Add(key)) continue;
            result.Add(cfg);
            if (result.Count >= 200) break;
        }
        return result;
    }

    /// The LIVE redirected device: null when unset or expired (a redirect that
    /// lapsed must not keep a dead printer dark).
    public static string? ActiveRedirect(KitchenStationPrinter? cfg, long nowMs)
    {
        string device = cfg?.RedirectDeviceId;
        if (device is not { Length: > 0 }) return null;
        string until = cfg!.RedirectUntil;
        // A redirect with no end time stays live indefinitely. One whose end is unparsable or at
        // or before nowMs counts as expired, so the normal DeviceId is used again.
        if (until is { Length: > 0 } && (!KitchenTime.TryParseIso(until, out var u) || u.ToUnixTimeMilliseconds() <= nowMs)) return null;
        return device;
    }

    /// cfg with DeviceId swapped for the live redirect (backup de-duped).
    public static KitchenStationPrinter Route(KitchenStationPrinter cfg, long nowMs)
    {
        string device = ActiveRedirect(cfg, nowMs);
        if (device is null) return cfg;
        // Clearing a backup that equals the redirect target stops failover from pointing at the
        // same device. Example: device A with backup B, redirected to B, becomes device B with
        // backup "".
        return cfg with
        {
            DeviceId = device,
            BackupDeviceId = cfg.BackupDeviceId == device ? "" : cfg.BackupDeviceId,
        };
    }

    /// nextPrinter's lookup. Raw for the per-device scope; routed is the default.
    public static KitchenStationPrinter FindPrinter(
        IReadOnlyList<KitchenStationPrinter> printers,
        string? stationId,
        string locationId,
        long nowMs,
        bool raw = false
    )
    {
        if (string.IsNullOrEmpty(stationId)) return null;
        // A location-specific printer beats a location-less one for the same station, and an empty
        // locationId matches only location-less printers. With raw set, the stored config is
        // returned without the redirect applied.
        KitchenStationPrinter cfg = (!string.IsNullOrEmpty(locationId)
            ? printers.FirstOrDefault(p => p.StationId == stationId && p.LocationId == locationId)
            : null)
            ?? printers.FirstOrDefault(p => p.StationId == stationId && p.LocationId.Length == 0);
        return cfg is null || raw ? cfg : Route(cfg, nowMs);
    }

    /// Is a POS station printer bound here?
    public static KitchenStationPrinter PosPrinter(IReadOnlyList<KitchenStationPrinter> printers, string stationId, string locationId, long nowMs)
    {
        KitchenStationPrinter cfg = FindPrinter(printers, stationId, locationId, nowMs);
        // Returns the routed config only when its PosPrints flag is set; otherwise it returns
        // null, including when no printer matches.
        return cfg is { PosPrints: true } ? cfg : null;
    }

    /// <summary>
    /// Example: "22:30" gives 22*60+30 = 1350; the input must already have the HH:MM shape.
    /// </summary>
    private static int Minutes(string hhmm) =>
        int.Parse(hhmm[..2], CultureInfo.InvariantCulture) * 60 + int.Parse(hhmm[3..5], CultureInfo.InvariantCulture);

    /// Mon=1…Sun=7.
    public static int IsoWeekday(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// Window containment with wrap over local minutes; a window that wraps
    /// past midnight counts against the day it opened. null schedule => always on.
    public static bool ScheduleOpen(KitchenStationSchedule? s, DateTime localAt)
    {
        if (s is null) return true;
        int start = Minutes(s.From);
        int end = Minutes(s.To);
        int m = localAt.Hour * 60 + localAt.Minute;
        int iso = IsoWeekday(localAt);
        bool DayOk(int f) => s.Days.Count == 0 || s.Days.Contains(f);
        // Non-wrapping window: open on a listed day from start up to, but not including, end.
        if (start < end) return DayOk(iso) && m >= start && m < end;
        // Wrapped window, where end is earlier than start: the evening part belongs to today.
        if (m >= start) return DayOk(iso);
        // The after-midnight part belongs to the previous day, and Monday wraps back to Sunday.
        // Example: 22:00–02:00 with days [5] on Saturday at 01:00 gives m=60 < 120 and checks day
        // 5, so the window is open.
        return m < end && DayOk(iso == 1 ? 7 : iso - 1);
    }

    /// Wires only within one kitchen. Null/"" location is a wildcard that
    /// applies everywhere.
    private static bool SameKitchen(string a, string b) => string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b;

    /// The active set for a kitchen: first ACTIVE match wins — a specific
    /// location's own active set, else the active wildcard. An inactive row is
    /// a stored preset, invisible to resolution.
    public static KitchenStationSet ActiveSet(IReadOnlyList<KitchenStationSet> sets, string locationId)
    {
        if (!string.IsNullOrEmpty(locationId))
        {
            KitchenStationSet findColocated = sets.FirstOrDefault(s => s.Active && s.LocationId == locationId);
            if (findColocated is not null) return findColocated;
        }
        // Without a location-specific active set, or without a locationId, the active wildcard set
        // applies; if neither exists the result is null.
        return sets.FirstOrDefault(s => s.Active && string.IsNullOrEmpty(s.LocationId));
    }

    public static KitchenStationActivity Activity(
        IReadOnlyList<KitchenStation> presets,
        IReadOnlyList<KitchenStationSet> sets,
        string locationId,
        DateTime localAt
    )
    {
        KitchenStationSet active = ActiveSet(sets, locationId);
        // With no active set, members stays null and set membership is not checked.
        var members = active is null ? null : new HashSet<string>(active.StationIds, StringComparer.Ordinal);
        var mine = new List<KitchenStation>();
        var off = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KitchenStation s in presets)
        {
            // Stations of other kitchens appear in neither mine nor off. A station outside the
            // active set is reported as "set" even if its schedule would also close it.
            if (!SameKitchen(s.LocationId, locationId)) continue;
            else if (members is not null && !members.Contains(s.Id)) off[s.Id] = "set";
            else if (!ScheduleOpen(s.Schedule, localAt)) off[s.Id] = "schedule";
            else mine.Add(s);
        }
        return new KitchenStationActivity(mine, off, active);
    }

    /// One station's print slice of a ticket, generic over the line shape
    /// through categoryOf. A station without categories prints everything;
    /// a fallback station also prints categorised lines no live station covers.
    public static List<T> PrintLines<T>(
        KitchenStation station,
        IReadOnlyList<KitchenStation> presets,
        KitchenStationActivity activity,
        IEnumerable<T> lines,
        Func<T, string> categoryOf
    )
    {
        // A station that Activity switched off prints nothing.
        if (activity.Off.ContainsKey(station.Id)) return new List<T>();
        // A non-fallback station without categories is a catch-all and gets every line, including
        // uncategorised ones.
        if (station.CategoryIds.Count == 0 && !station.Fallback) return lines.ToList();
        // mine holds every configured station in this station's kitchen, live or off; live holds
        // only those Activity kept.
        List<KitchenStation> mine = presets.Where(p => SameKitchen(p.LocationId, station.LocationId)).ToList();
        List<KitchenStation> live = activity.Active.Where(p => SameKitchen(p.LocationId, station.LocationId)).ToList();
        var own = new HashSet<string>(station.CategoryIds, StringComparer.Ordinal);
        // When a live catch-all exists it takes every line, so other stations print only their own
        // categories and a fallback station gets nothing extra.
        if (live.Any(p => p.CategoryIds.Count == 0 && !p.Fallback))
            return lines.Where(l => { string c = categoryOf(l); return c is { Length: > 0 } && own.Contains(c); }).ToList();
        var coveredLive = new HashSet<string>(live.SelectMany(p => p.CategoryIds), StringComparer.Ordinal);
        var coveredAny = new HashSet<string>(mine.SelectMany(p => p.CategoryIds), StringComparer.Ordinal);
        bool fallbackLive = live.Any(p => p.Fallback);
        return lines.Where(l =>
        {
            string c = categoryOf(l);
            // An uncategorised line goes only to catch-all stations.
            if (string.IsNullOrEmpty(c)) return false;
            if (own.Contains(c)) return true;
            // A category owned by another live station is printed only there.
            if (coveredLive.Contains(c)) return false;
            if (station.Fallback) return true;
            // Uncovered categories go to the live fallback station and not to the others.
            if (fallbackLive) return false;
            // With no live fallback, a category listed only by off stations prints on every live
            // station that reaches this check, and a category that no station in the kitchen lists
            // is dropped. Example: A {drinks} is live, B {hot} is off and there is no fallback, so
            // a "hot" line prints on A and a "dessert" line prints nowhere.
            return coveredAny.Contains(c);
        }).ToList();
    }

    /// <summary>
    /// Overload that routes KitchenTicketLine items by their CategoryId.
    /// </summary>
    public static List<KitchenTicketLine> PrintLines(KitchenStation station, IReadOnlyList<KitchenStation> presets, KitchenStationActivity activity, IEnumerable<KitchenTicketLine> lines) =>
        PrintLines(station, presets, activity, lines, l => l.CategoryId);

    /// <summary>
    /// Result of ParseSettings; any list may be empty, but none is null.
    /// </summary>
    public sealed record Settings(
        IReadOnlyList<KitchenStation> Stations,
        IReadOnlyList<KitchenStationSet> StationSets,
        IReadOnlyList<KitchenStationPrinter> StationPrinters
    );
}
