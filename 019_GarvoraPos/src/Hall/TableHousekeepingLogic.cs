/*
 * Reads and writes a per-location JSON file of table marks (free, cleaning, closed) and decides
 * which housekeeping badge each table shows. Parse turns bad input into an empty file and skips
 * invalid marks. It keeps the parsed object so Encode can write back keys it does not model. Apply
 * upserts one mark, prunes and restamps the file, ready for Encode. Compute merges the marks with
 * per-code payment times from LastPaidAtByCode and with occupancy, resolving each table through
 * Resolve. Actions lists the statuses a user may set next for a given badge.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

public static class TableHousekeepingLogic
{
    public const int AutoCleaningWindowHours = 12;
    /// <summary>
    /// Free marks older than this are dropped by Prune; cleaning and closed marks are kept
    /// regardless of age.
    /// </summary>
    private const int KeepFreeMarkHours = 24;
    private const int MaxMarks = 500;

    private static readonly HashSet<string> ClosedPaidStatuses = new(StringComparer.Ordinal)
    {
        "paid", "completed",
    };

    /// <summary>
    /// The location id is upper-cased, so ids differing only in case map to the same file.
    /// </summary>
    public static string Path(string ownerId, string locationId) =>
        $"users/{ownerId}/table-waitlist/{locationId.ToUpperInvariant()}.table-status.json";

    public static string Wire(TableMarkStatus status) => status switch
    {
        TableMarkStatus.Cleaning => "cleaning",
        TableMarkStatus.Closed => "closed",
        _ => "free",
    };

    /// <summary>
    /// Unknown or missing statuses yield null, which makes Parse skip that mark.
    /// </summary>
    private static TableMarkStatus? FromWire(string? v) => v switch
    {
        "cleaning" => TableMarkStatus.Cleaning,
        "closed" => TableMarkStatus.Closed,
        "free" => TableMarkStatus.Free,
        _ => null,
    };

    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static TableStatusFile Parse(string? raw)
    {
        // Empty text, invalid JSON and a non-object root all produce a default file instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(raw)) return new TableStatusFile();
        JsonObject? root;
        try { root = JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return new TableStatusFile(); }
        if (root is null) return new TableStatusFile();

        var marks = new Dictionary<string, TableMark>();
        if (root["marks"] is JsonObject ms)
        {
            foreach (var (key, node) in ms)
            {
                // A mark is kept only with a key of 1 to 120 characters, a known status and a
                // parseable "at"; "by" is cut to 80 characters, and an empty value becomes null.
                if (key.Length > 120 || key.Length == 0) continue;
                if (node is not JsonObject m) continue;
                var status = FromWire(Str(m["status"]));
                if (status is null) continue;
                var at = Str(m["at"]);
                if (at is null || HallLogic.ParseIsoMillis(at) is null) continue;
                var by = Str(m["by"]);
                marks[key] = new TableMark(status.Value, at, string.IsNullOrEmpty(by) ? null : by[..Math.Min(by.Length, 80)]);
            }
        }
        var settings = root["settings"] as JsonObject;
        // Only a literal JSON true enables auto cleaning; a string, a missing value or a missing
        // settings object all give false.
        var auto = settings is not null
            && settings["autoCleaningAfterPayment"] is JsonValue bv
            && bv.TryGetValue<bool>(out var b) && b;
        return new TableStatusFile
        {
            UpdatedAt = Str(root["updatedAt"]) ?? "",
            AutoCleaningAfterPayment = auto,
            Marks = marks,
            // Round-trip: keep the as-fetched object so a save
            // doesn't strip keys written by other clients.
            Raw = root,
        };
    }

    public static string Encode(TableStatusFile file)
    {
        // The deep clone keeps Raw unchanged while preserving other clients' keys. The "marks"
        // object is rebuilt from file.Marks, so marks removed in memory disappear from the output.
        var root = (file.Raw?.DeepClone() as JsonObject) ?? new JsonObject();
        root["version"] = 1;
        root["updatedAt"] = file.UpdatedAt;
        var settings = root["settings"] as JsonObject ?? new JsonObject();
        settings["autoCleaningAfterPayment"] = file.AutoCleaningAfterPayment;
        root["settings"] = settings;
        var marks = new JsonObject();
        foreach (var (key, m) in file.Marks)
        {
            var entry = new JsonObject { ["status"] = Wire(m.Status), ["at"] = m.At };
            if (m.By is not null) entry["by"] = m.By;
            marks[key] = entry;
        }
        root["marks"] = marks;
        return root.ToJsonString();
    }

    // --- Pure logic ------------------------------------------------------

    private static long At(TableMark m) => HallLogic.ParseIsoMillis(m.At) ?? 0L;

    // ISO-8601 UTC with milliseconds.
    private static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static Dictionary<string, TableMark> Prune(IReadOnlyDictionary<string, TableMark> marks, long now)
    {
        var keepFreeAfter = now - KeepFreeMarkHours * 60L * 60L * 1000L;
        var entries = marks.Where(kv => kv.Value.Status != TableMarkStatus.Free || At(kv.Value) >= keepFreeAfter);
        // The cap applies only when the incoming dictionary has more than 500 entries; the newest
        // marks by stamp are kept.
        if (marks.Count > MaxMarks)
            entries = entries.OrderByDescending(kv => At(kv.Value)).Take(MaxMarks);
        return entries.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>QR address → most recent successful close (ms); sessions
    /// whose close failed (<c>source:"visit"</c>) are ineligible.</summary>
    public static Dictionary<string, long> LastPaidAtByCode(IEnumerable<OrderSummary> orders, string? locationId)
    {
        var map = new Dictionary<string, long>();
        foreach (var o in orders)
        {
            // Orders carrying any Source are skipped. The location filter applies only when both
            // the argument and the order's LocationId are non-empty.
            if (string.IsNullOrEmpty(o.QrCode) || !string.IsNullOrEmpty(o.Source)) continue;
            if (locationId is not null && o.LocationId.Length > 0 && o.LocationId != locationId) continue;
            if (!ClosedPaidStatuses.Contains(o.Status)) continue;
            if (o.PaymentStatus is "refunded" or "voided") continue;
            // UpdatedAt is preferred and SessionStart is the fallback; if neither parses, the
            // order is ignored.
            var t = HallLogic.ParseIsoMillis(o.UpdatedAt) ?? HallLogic.ParseIsoMillis(o.SessionStart);
            if (t is not { } ts) continue;
            // GetValueOrDefault yields 0 for unseen codes, so the first positive time is stored
            // and later ones replace it only when newer.
            if (ts > map.GetValueOrDefault(o.QrCode)) map[o.QrCode] = ts;
        }
        return map;
    }

    /// <summary>The pure precedence.
    /// Returns the state to show, or <c>null</c> for "no badge".</summary>
    public static TableHousekeeping? Resolve(TableMark? mark, long? lastPaidAt, bool occupied, bool autoCleaning, long now)
    {
        // Closed shows even on an occupied table, occupancy hides every other badge, and an
        // explicit cleaning mark outranks the auto rule.
        if (mark?.Status == TableMarkStatus.Closed) return TableHousekeeping.Closed;
        if (occupied) return null;
        if (mark?.Status == TableMarkStatus.Cleaning) return TableHousekeeping.Cleaning;
        if (!autoCleaning || lastPaidAt is not > 0) return null;
        // Example: a payment 13 hours before now is past the 12-hour window, so no badge is shown.
        if (now - lastPaidAt > AutoCleaningWindowHours * 60L * 60L * 1000L) return null;
        // Auto cleaning shows only when the payment is newer than the table's mark, so a mark
        // stamped after payment suppresses it.
        return lastPaidAt > (mark is null ? 0L : At(mark)) ? TableHousekeeping.Cleaning : null;
    }

    public static Dictionary<string, TableHousekeeping> Compute(
        TableStatusFile file,
        IReadOnlyDictionary<string, long> lastPaidAt,
        IReadOnlySet<string> occupiedCodeIds,
        long now)
    {
        var result = new Dictionary<string, TableHousekeeping>();
        // Each code that is marked, paid, or both is resolved exactly once.
        foreach (var id in file.Marks.Keys.Concat(lastPaidAt.Keys).Distinct(StringComparer.Ordinal))
        {
            long? paid = lastPaidAt.TryGetValue(id, out var p) ? p : null;
            var h = Resolve(file.Marks.GetValueOrDefault(id), paid, occupiedCodeIds.Contains(id),
                file.AutoCleaningAfterPayment, now);
            if (h is not null) result[id] = h.Value;
        }
        return result;
    }

    /// <summary>Upsert one mark and return the whole file for a PUT. A
    /// "free" mark stamped within a second of the payment would read as
    /// ≤ paidAt and stay hidden under the auto rule — bump it past paidAt.</summary>
    public static TableStatusFile Apply(TableStatusFile file, string codeId, TableMarkStatus status,
        long? paidAt, long now, string? by = null)
    {
        // Example: with paidAt 5000 and now 5400, the stamp becomes 6000, so Resolve compares 5000
        // > 6000, gets false, and the badge clears.
        var stamp = status == TableMarkStatus.Free && paidAt is > 0
            ? Math.Max(now, paidAt.Value + 1000L) : now;
        var marks = new Dictionary<string, TableMark>(file.Marks) { [codeId] = new(status, Iso(stamp), by) };
        // UpdatedAt uses now, not the possibly bumped mark stamp.
        return file with { Marks = Prune(marks, now), UpdatedAt = Iso(now) };
    }

    /// <summary>
    /// With no badge on an occupied table, no actions are offered.
    /// </summary>
    public static IReadOnlyList<TableMarkStatus> Actions(TableHousekeeping? current, bool occupied) => current switch
    {
        TableHousekeeping.Cleaning => [TableMarkStatus.Free, TableMarkStatus.Closed],
        TableHousekeeping.Closed => [TableMarkStatus.Free],
        _ => occupied ? [] : [TableMarkStatus.Cleaning, TableMarkStatus.Closed],
    };
}
