/*
 * Salon reservation and roster helpers. These produce random reservation and specialist ids, pick
 * display colours, parse a location's reservation map and read or write the specialist roster
 * JSON. The data is held in JSON objects, and file reading and writing happen outside these
 * methods.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core;

namespace Garvora.Business.Salon;

// Salon reservations: pure data and storage file shapes; the host owns the file I/O.

public sealed record NewReservationInput(
    string Start,
    int DurationMinutes,
    int PartySize,
    string Name,
    string? Phone = null,
    string? Comment = null,
    string? ResourceId = null,
    string? ServiceItemId = null);

public static class SalonRules
{
    public const int DefaultDurationMin = 120;

    public static readonly IReadOnlySet<string> BlockingStatuses =
        new HashSet<string> { "confirmed", "seated" };

    public static readonly IReadOnlyList<string> SpecialistPalette =
        ["#2563eb", "#db2777", "#16a34a", "#d97706", "#7c3aed", "#0891b2", "#dc2626", "#4f46e5"];

    /// <summary>
    /// The index wraps around the eight colours, so index 9 gets the second colour. A negative
    /// index gives a negative remainder and is out of range.
    /// </summary>
    public static string SpecialistColor(int index)
        => SpecialistPalette[index % SpecialistPalette.Count];

    const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    static string RandomBase36(int n)
    {
        var chars = new char[n];
        // RandomNumberGenerator.GetInt32(36) picks each character uniformly from 0–9 and A–Z.
        for (var i = 0; i < n; i++) chars[i] = Base36[RandomNumberGenerator.GetInt32(36)];
        return new string(chars);
    }

    /// <summary>
    /// Reservation ids are "RV" plus 10 characters, 12 in total. Specialist ids are "SP" plus 8
    /// characters.
    /// </summary>
    public static string NewReservationId() => "RV" + RandomBase36(10);
    public static string NewSpecialistId() => "SP" + RandomBase36(8);

    // ---- Reservations file -------------------------------------------------

    /// <summary>Parse a location's id->record map. Records whose id is
    /// empty inherit the map key; <paramref name="locationOverride"/>,
    /// when non-null, replaces each parsed record's LocationId.</summary>
    internal static Dictionary<string, Reservation> ParseLocationRecords(
        JsonObject? recs, string? locationOverride = null)
    {
        var map = new Dictionary<string, Reservation>();
        if (recs == null) return map;
        foreach (var (k, v) in recs)
        {
            // Entries whose value is not a JSON object are skipped without error.
            if (v is not JsonObject o) continue;
            var r = Reservation.Parse(o);
            // The map key is kept as the dictionary key even when the parsed Id differs from it.
            // The key becomes the Id only when the parsed Id is empty.
            map[k] = r with { Id = r.Id.Length == 0 ? k : r.Id, LocationId = locationOverride ?? r.LocationId };
        }
        return map;
    }

    // ---- Roster file -------------------------------------------------------

    public static IReadOnlyList<SalonSpecialist> ParseRoster(string? raw)
    {
        var o = BusinessEnv.ParseObject(raw);
        // A missing or unparsable raw value, or a "specialists" field that is not an array, gives
        // an empty list. Array entries that are not objects are ignored.
        if (o?["specialists"] is not JsonArray arr) return Array.Empty<SalonSpecialist>();
        return arr.OfType<JsonObject>().Select(SalonSpecialist.Parse).ToList();
    }

    /// <summary>
    /// The version is always written as 1, and updatedAt is stored exactly as the caller passes it.
    /// </summary>
    public static JsonObject RosterFile(IEnumerable<SalonSpecialist> specialists, string updatedAt)
        => new()
        {
            ["version"] = 1,
            ["updatedAt"] = updatedAt,
            ["specialists"] = Wire.ArrOf(specialists, s => s.ToJson()),
        };
}
