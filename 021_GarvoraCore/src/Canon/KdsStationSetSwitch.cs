using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Garvora.Core.Canon;

/// <summary>Desk StationSetSwitcher, portiert (.NET erreicht KDS nicht live,
/// also wieder Canon): kds-settings == public.settings(kind='kds').data.v der
/// arbeitsplatz-locations. Sanitize + aktiver Satz + effektive Saeulen + der
/// Canon-Patch + Uhr-Schedule (DesKdsV2.ts:254-435/620-700). Snapshot-Keys-Test.</summary>
public static class KdsStationSetSwitch
{
    public const string Canon = "kds-settings"; // Parent location_canon

    public static JsonObject? ParseSettings(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { using var doc = JsonDocument.Parse(text); return ToNode(doc.RootElement) as JsonObject; }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Converts a parsed element into a mutable node tree. Null and undefined become null, and
    /// scalars are cloned so they outlive the disposed document.
    /// </summary>
    public static JsonNode? ToNode(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => new JsonObject() is var o && e.EnumerateObject().All(p => { o[p.Name] = ToNode(p.Value); return true; }) ? (JsonNode)o : null!,
        JsonValueKind.Array => e.EnumerateArray().Select(ToNode).Aggregate(new JsonArray(), (a, n) => { a.Add(n); return a; }),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ => JsonValue.Create(e.Clone()),
    };

    static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    static bool IsTrue(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>stationSets sanitizen (desk DesKdsV2.ts:268-292): non-Admin liest
    /// public.settings DIREKT, verbatim — mutiert wird nur hier, auf der Kopie.
    /// id max 40, name trim max 60 (leere verwerfen), stationIds Strings distinct
    /// max 100, locationId String, active=true. Max 50 Saetze, case-sensitiver
    /// Dedupe nach locationId (erster aktiver gewinnt).</summary>
    public static IReadOnlyList<SwitchableStationSet> SanitizeSets(JsonNode? rawSets)
    {
        // Anything other than an array, including null, yields an empty list rather than an error.
        if (rawSets is not JsonArray arr) return Array.Empty<SwitchableStationSet>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<SwitchableStationSet>();
        foreach (var entry in arr)
        {
            if (entry is not JsonObject raw) continue;
            // Entries with a missing or empty id are dropped, and longer ids are cut to 40
            // characters.
            var id = Str(raw, "id"); if (string.IsNullOrEmpty(id)) continue; if (id.Length > 40) id = id[..40];
            // The name is trimmed before the 60-character cut, so a name made only of blanks is
            // dropped.
            var name = (Str(raw, "name") ?? "").Trim(); if (name.Length > 60) name = name[..60]; if (name.Length == 0) continue;
            // Only non-empty strings count as station ids. Duplicates are removed in ordinal
            // order, then at most 100 are kept, and a missing array gives an empty list.
            var stationIds = (raw["stationIds"] as JsonArray)?
                .Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null)
                .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).Distinct(StringComparer.Ordinal).Take(100).ToList() ?? new();
            var lid = Str(raw, "locationId") ?? "";
            // The test short-circuits, so a location id is only claimed by a set that is itself
            // active. A later active set with the same location id, compared case-sensitively, is
            // stored as inactive.
            var active = IsTrue(raw, "active") && taken.Add(lid);
            result.Add(new SwitchableStationSet(id, name, lid, stationIds, active));
            // The cap counts kept sets, not raw entries, so skipped entries do not use up the 50
            // slots.
            if (result.Count == 50) break;
        }
        return result;
    }

    /// <summary>switchableStationSets (DesKdsV2.ts:676-679): only current-location sets.</summary>
    public static IReadOnlyList<SwitchableStationSet> Switchable(JsonNode? rawSets, string? locationId) =>
        !string.IsNullOrEmpty(locationId) ? SanitizeSets(rawSets).Where(s => s.LocationId == locationId).ToList() : new List<SwitchableStationSet>();
    /// <summary>Elementfassung, laeuft ueber die Nodefassung.</summary>
    public static IReadOnlyList<SwitchableStationSet> Switchable(JsonElement rawSets, string? locationId) =>
        Switchable(ToNode(rawSets), locationId);

    /// <summary>patchStationSwitch (DesKdsV2.ts:249-252): the canon linehaul body.
    /// setId string → exakt diese Location, active true (locationId bleibt!); null =
    /// back to normal (ausser toter Saetze ⇒ null, kein Schreiben aus dem Nichts).
    /// unrelatedSettings werden UNVERAENDERT
    /// gelassen — JsonNode-Teile werden geklont und 1:1 uebernommen.</summary>
    public static JsonObject? Patch(JsonNode? rawSets, string locationId, string? setId)
    {
        if (string.IsNullOrEmpty(locationId)) return null;
        var sets = Switchable(rawSets, locationId); // desktop switchedSets geht erst danach durch
        // With no valid set for this location there is nothing to switch, and returning null means
        // no write is built.
        if (sets.Count == 0) return null;
        // An unknown set id gives null rather than a patch that would deactivate every set.
        if (setId is not null && !sets.Any(s => s.Id == setId)) return null;
        var outSets = new JsonArray();
        // The cast is sound because a non-empty Switchable result implies rawSets is an array. The
        // raw entries are copied, not the sanitized ones, so unknown keys survive.
        foreach (var entry in (JsonArray)rawSets!)
        {
            if (entry is not JsonObject raw || Str(raw, "locationId") != locationId) continue;
            var o = new JsonObject();
            foreach (var (key, val) in raw)
                if (key != "active") o[key] = val?.DeepClone(); // Reihenfolge wie desktop spread+active
            if (setId is not null && Str(raw, "id") == setId) o["active"] = true;
            outSets.Add(o);
        }
        return new JsonObject { ["location"] = new JsonObject { ["stationSets"] = outSets } };
    }

    /// <summary>Nodefassung → identische Blob-Bytes wie der PATCH-Body.</summary>
    public static JsonObject? Patch(JsonElement rawSets, string locationId, string? setId) =>
        Patch(ToNode(rawSets), locationId, setId);

    /// <summary>Lokale Projektion nach dem bestaetigten Canon-Write: die stationSets
    /// dieses Standorts werden durch die des Patches ersetzt (hinten angehaengt).
    /// Andere Standorte + andere Schluessel bleiben unveraendert (geklont).</summary>
    public static JsonObject ApplyLocally(JsonObject root, string locationId, JsonObject patch)
    {
        // A null root is treated as an empty settings object, and the caller's object is never
        // mutated.
        var clone = root?.DeepClone() as JsonObject ?? new JsonObject();
        var sets = new JsonArray();
        if (clone["stationSets"] is JsonArray oldSets)
            foreach (var n in oldSets)
            {
                // Non-object slots have no location, so they are always kept in place.
                if (n is not JsonObject o) { sets.Add(n?.DeepClone()); continue; } // sparse/null-Slot byte-identisch mitfuehren
                if (Str(o, "locationId") != locationId) sets.Add(n?.DeepClone());
            }
        // The patched sets for this location are appended after all other entries, so their
        // position in the array can change.
        if (patch["location"]?["stationSets"] is JsonArray newSets)
            foreach (var n in newSets) sets.Add(n?.DeepClone());
        clone["stationSets"] = sets;
        return clone;
    }

    // ---- effective columns (DesKdsV2.ts:693-700) ------------------------------

    /// <summary>Geschlossene Saeulen (klassifiziert, Anhang A.2 kdsClosedStations).
    /// Nur save-time; KdsStation.cs Laufzeit = Desktop Zeile 291-299 UNVERAENDERT (keine
    /// consumer-Policy, DF8). Gleiche Reihenfolge wie desktop effectiveStations.</summary>
    public static IReadOnlyList<ClosedStation> ClosedStations(JsonObject root, string? locationId, DateTime at)
    {
        if (root == null) return Array.Empty<ClosedStation>();
        var sets = SanitizeSets(root["stationSets"]);
        var active = !string.IsNullOrEmpty(locationId)
            ? sets.FirstOrDefault(s => s.Active && s.LocationId == locationId)
            : null;
        // When no active set matches the location, an active set with an empty location id serves
        // as the fallback.
        active ??= sets.FirstOrDefault(s => s.Active && s.LocationId.Length == 0);
        // A null allowed set means no set restricts stations, so only schedules can close them.
        var allowed = active == null ? null : new HashSet<string>(active.StationIds, StringComparer.Ordinal);
        var result = new List<ClosedStation>();
        if (root["stations"] is not JsonArray stations) return result;
        int scanned = 0;
        foreach (var sn in stations)
        {
            if (sn is not JsonObject raw) continue;
            var id = Str(raw, "id"); var name = (Str(raw, "name") ?? "").Trim();
            if (name.Length > 60) name = name[..60];
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
            // Only stations with a usable id and name count toward the limit, and the count is
            // taken before the location filter. Stations of other locations therefore still use up
            // the 100 slots.
            if (++scanned > 100) break; // 100-Limit ZUERST, dann Ziel-locationId (DF1/DF3.3)
            var lid = Str(raw, "locationId");
            // A station with no location id applies to every location.
            if (!string.IsNullOrWhiteSpace(lid) && !string.IsNullOrEmpty(locationId) && lid != locationId) continue;
            // Set exclusion takes precedence, and the schedule is not checked for such a station.
            if (allowed != null && !allowed.Contains(id)) { result.Add(new ClosedStation(id, name, ClosedStationReason.Set)); continue; }
            if (!ScheduleOpen(raw["schedule"], at)) result.Add(new ClosedStation(id, name, ClosedStationReason.Schedule));
        }
        return result;
    }

    /// <summary>hhmm-Vergleich Pin-zonenlokal (DesKdsV2.ts:393-415; uhrenton, kein
    /// npm-Vertrag — der Beweis ist die Zahl der geschlossenen Saeulen im probe,
    /// DF3.4).</summary>
    public static bool ScheduleOpen(JsonNode? schedule, DateTime at)
    {
        var s = schedule as JsonObject;
        // A missing or malformed schedule, or one where from equals to, means always open.
        if (s == null) return true;
        var from = Str(s, "from"); var to = Str(s, "to");
        if (from == null || to == null || !Hhmm.IsMatch(from) || !Hhmm.IsMatch(to) || from == to) return true;
        // Only whole numbers from 1 to 7 are kept as days, and anything else is ignored.
        List<int> days = (s["days"] as JsonArray)?
            .Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : double.NaN)
            .Where(d => d == Math.Floor(d) && d >= 1 && d <= 7).Select(d => (int)d).Distinct().ToList() ?? new();
        int Min(string hhmm) => int.Parse(hhmm[..2], CultureInfo.InvariantCulture) * 60 + int.Parse(hhmm[3..], CultureInfo.InvariantCulture);
        // Listing all seven days is treated like an empty list, meaning every day.
        if (days.Count == 7) days = new(); // wording noise → "each day" (DesKdsV2.ts:408)
        bool DayOk(int d) => days.Count == 0 || days.Contains(d);
        int f = Min(from), t = Min(to), now = at.Hour * 60 + at.Minute;
        int wd = at.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)at.DayOfWeek; // 1=Mon..7=Sun
        // A same-day window has an inclusive start and an exclusive end. For example, 09:00 to
        // 17:00 is open at 16:59 and closed at 17:00.
        if (f < t) return DayOk(wd) && now >= f && now < t;
        // An overnight window, such as 22:00 to 02:00, is judged against the day it opened. At
        // 23:00 the current day must be allowed.
        if (now >= f) return DayOk(wd);
        // After midnight the previous day must be allowed. At 01:00 on a Monday (day 1), this
        // checks Sunday (day 7).
        if (now < t) return DayOk(wd == 1 ? 7 : wd - 1);
        return false;
    }
    static readonly Regex Hhmm = new("^([01][0-9]|2[0-3]):[0-5][0-9]$", RegexOptions.CultureInvariant);
}
