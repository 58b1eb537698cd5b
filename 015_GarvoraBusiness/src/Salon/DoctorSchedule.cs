using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;

namespace Garvora.Business.Salon;

/// <summary>
/// The doctor read-only board, parsed independently of the listing parser (its `busy` is a
/// server verdict).
///
/// <para><b>Access</b> comes from the body's top-level `access` field (`"full"` vs doctor),
/// NEVER derived from `locations`; ownership stays client-owned (`resourceId` ≟ top-level
/// `sub`); and a non-v1 response is <see cref="DoctorScheduleResult.Unsupported"/>.</para>
/// </summary>
public static class DoctorSchedule
{
    public const string Action = "doctor-schedule";
    public const string Version = "doctor-v1";
    public const string Path = "/pms/guests/list";
    /// <summary>
    /// Ordinal comparison: statuses must match exactly, case included.
    /// </summary>
    public static readonly IReadOnlySet<string> MarkStatuses =
        new HashSet<string>(StringComparer.Ordinal) { "seated", "no-show", "completed" };

    /// <summary>doctor-schedule v1 request body. `locationId` rides along when present.</summary>
    public static string RequestBody(string? locationId)
    {
        var o = new JsonObject { ["action"] = Action };
        // Blank or whitespace ids are left out of the body entirely.
        if (!string.IsNullOrWhiteSpace(locationId)) o["locationId"] = locationId;
        return o.ToJsonString();
    }

    /// <summary>Parse a raw doctor-schedule response (200 JSON body, HTTP code, or 400/403/404 answer).</summary>
    public static DoctorScheduleResult Parse(int httpCode, string? body)
    {
        // An edge that rejects the action (400/403/404) has no doctor schedule.
        if (httpCode is 400 or 403 or 404) return DoctorScheduleResult.Unsupported.Instance;
        // Any other non-2xx code is a failure carrying the code, e.g. "HTTP 500".
        if (httpCode is < 200 or > 299) return new DoctorScheduleResult.Failed($"HTTP {httpCode}");
        var o = BusinessEnv.ParseObject(body);
        // An unreadable body counts as Unsupported, not Failed.
        if (o is null) return DoctorScheduleResult.Unsupported.Instance;
        // Only an exact "doctor-v1" schedule tag is accepted; anything else is Unsupported.
        if (Wire.Str(o["schedule"]) != Version)
            return DoctorScheduleResult.Unsupported.Instance;
        // ACCESS: the body's own top-level declaration ONLY — never derived from the locations
        // contents. Missing / provider / malformed → Doctor (the fail-closed default).
        string access = Wire.Str(o["access"]) == "full" ? "full" : "doctor";
        // A missing sub becomes empty, which OwnsVisit treats as owning nothing.
        string sub = Wire.Str(o["sub"]) ?? "";
        var busy = new HashSet<string>(StringComparer.Ordinal);
        var locations = new Dictionary<string, IReadOnlyDictionary<string, Reservation>>(StringComparer.Ordinal);
        // A missing or non-object locations field yields an empty schedule.
        if (o["locations"] is JsonObject locs)
            foreach (var (id, lv) in locs)
            {
                locations[id] = SalonRules.ParseLocationRecords(lv as JsonObject, id);
                // Busy ids are collected across every location into one set. Only a literal true
                // marks a guest busy.
                if (lv is JsonObject lo)
                    foreach (var (gid, gv) in lo)
                        if (gv is JsonObject rec && Wire.BoolN(rec["busy"]) == true) busy.Add(gid);
            }
        return new DoctorScheduleResult.Ok(access, sub, locations, busy);
    }

    /// <summary>
    /// Client-owned doctor ownership: a guest is the doctor's when its `resourceId` equals the
    /// doctor's <c>sub</c>. An unknown/blank `sub` owns nothing (fail closed).
    /// </summary>
    public static bool OwnsVisit(string sub, Reservation r) =>
        !string.IsNullOrWhiteSpace(sub) &&
        string.Equals((r.ResourceId ?? "").Trim(), sub, StringComparison.Ordinal);

    /// <summary>The doctor request gate: own visit ∩ non-cancelled ∩ mark ladder.</summary>
    public static bool MayMark(string sub, Reservation r, string status) =>
        OwnsVisit(sub, r) && r.Status != "cancelled" && MarkStatuses.Contains(status);

    /// <summary>Reservation canon over the full responses (keys are IDs, doctor or not).</summary>
    public static IReadOnlyDictionary<string, Reservation> ParseCanon(string? raw, string locationId)
    {
        var o = BusinessEnv.ParseObject(raw);
        return o?["locations"] is JsonObject locs
            ? SalonRules.ParseLocationRecords(locs[locationId] as JsonObject, null)
            : new Dictionary<string, Reservation>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The doctor journal: THIS locale's visits, with every row that is busy or owned by another
    /// clinician in the busy set.
    /// </summary>
    public static SalonJournal JournalOf(DoctorScheduleResult.Ok res, string locationId, string? error = null)
    {
        // An unknown location gives an empty journal rather than an error.
        var canon = res.Locations.GetValueOrDefault(locationId)
                    ?? new Dictionary<string, Reservation>(StringComparer.Ordinal);
        // Only rows that are both owned and not busy stay outside the filtered set.
        var filtered = new HashSet<string>(canon
            .Where(kv => res.BusyIds.Contains(kv.Key) || !OwnsVisit(res.Sub, kv.Value))
            .Select(kv => kv.Key), StringComparer.Ordinal);
        return new SalonJournal(JournalMode.Doctor, canon, filtered, res.Sub, error);
    }
}
