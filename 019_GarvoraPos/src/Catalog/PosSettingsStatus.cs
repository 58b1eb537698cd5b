/*
 * Validates a versioned settings-status JSON object and rebuilds it from recognized keys only,
 * rejecting it when required fields or state rules fail. Merge, Due and ApplyView sanitize every
 * input first. Merge then keeps the more recently observed record. Due decides whether a new
 * report is needed or must wait out a minimum interval. ApplyView turns one entry into a display
 * status by comparing its applied and received revisions with a desired revision. Build assembles
 * a record from a PosSettingsReport and passes it through the same Sanitize, and PcUnsupported
 * lists setting names outside the known sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Catalog {

/// <summary>
/// The mirrored pos-settings status (version 1) and its derived view.
/// Sanitize is applied at every boundary so a hand-edited file cannot
/// steer callers.
/// </summary>
public static class PosSettingsStatus {
    public const string FileName = "pos-settings";
    /// <summary>
    /// Membership is checked with Array.IndexOf, and Sanitize rejects any other state.
    /// </summary>
    public static readonly string[] States = ["applied", "deferred", "applying", "error"];
    /// <summary>
    /// Minimum gap between two reports whose keys differ, used by Due.
    /// </summary>
    public const long ReportMinMs = 15000;
    /// <summary>
    /// 2100000 ms is 35 minutes. Once lastSeenAt is older than this, ApplyView treats the device as
    /// offline.
    /// </summary>
    public const long OfflineMs = 2100000;
    public static readonly string[] Vias = ["initial", "frame", "ws-connected", "foreground", "new-order", "timer", "payment-closed", "own"];
    public static readonly string[] WorkspaceSources = ["local", "device", "role", "target", "default", "legacy", "pair", "none"];
    public const int MaxNames = 32;
    /// <summary>
    /// Used by Merge: a previous record observed more than one day ahead of now is replaced.
    /// </summary>
    private const long FutureSkewMs = 86400000;

    /// <summary>
    /// Accepts 1 to 64 characters that are not C0 control characters or DEL.
    /// </summary>
    private static readonly Regex RevRe = new(@"^[^\u0000-\u001f\u007f]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Must start with a letter, then allows letters, digits, underscore, dot and hyphen, up to 64
    /// characters in total; WsIdRe below allows no dot and at most 48.
    /// </summary>
    private static readonly Regex NameRe = new(@"^[A-Za-z][A-Za-z0-9_.-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex WsIdRe = new(@"^[A-Za-z][A-Za-z0-9_-]{0,47}$", RegexOptions.CultureInvariant);

    // Closed unions.
    private static string? Reason(string? state, string? reason) => (state, reason) switch {
        ("deferred", "payment-open") => reason,
        ("error", "read-failed" or "apply-failed") => reason,
        _ => null,
    };

    /// <summary>
    /// Only a JSON string gives a value; numbers and booleans give null rather than their text.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A timestamp without an offset is read as UTC; empty or unparsable text gives null.
    /// </summary>
    public static long? ParseMs(string? s) =>
        string.IsNullOrEmpty(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? null : d.ToUnixTimeMilliseconds();

    /// <summary>
    /// The original text is kept unchanged once it parses and is at most 40 characters long.
    /// </summary>
    private static string? Iso(JsonNode? n)
    {
        var s = Str(n);
        return s != null && s.Length <= 40 && ParseMs(s) != null ? s : null;
    }

    private static string? Rev(JsonNode? n) => Str(n) is { } s && RevRe.IsMatch(s) ? s : null;

    // Validated, de-duplicated (ordinal), sorted, capped. An array of only
    // invalid names yields null.
    private static JsonArray? Names(JsonNode? n)
    {
        if (n is not JsonArray a) return null;
        // Example: ["b","a","b","9x"] becomes ["a","b"], since "9x" fails NameRe and the duplicate
        // is removed. The cap is applied after sorting, so the lowest 32 in ordinal order survive.
        var list = a.Select(Str).Where(s => s != null && NameRe.IsMatch(s)).Select(s => s!)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxNames).ToList();
        // Returning null lets callers leave the key out instead of writing an empty array.
        return list.Count == 0 ? null : new JsonArray(list.Select(s => JsonValue.Create(s)!).ToArray());
    }

    /// <summary>
    /// A mark is kept only when rev is valid; an invalid "at" or "via" is dropped without rejecting
    /// the mark, and "via" is copied only when withVia is set.
    /// </summary>
    private static JsonObject? Mark(JsonNode? n, bool withVia)
    {
        if (n is not JsonObject o) return null;
        var rev = Rev(o["rev"]);
        if (rev == null) return null;
        var out_ = new JsonObject { ["rev"] = rev };
        if (Iso(o["at"]) is { } at) out_["at"] = at;
        if (withVia && Str(o["via"]) is { } via && Array.IndexOf(Vias, via) >= 0) out_["via"] = via;
        return out_;
    }

    private static bool IsNumber(JsonNode? n, out double d)
    {
        d = 0;
        // Only the JSON number kind counts, so a numeric string such as "1" is rejected.
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        if (v.TryGetValue<double>(out d)) return true;
        if (v.TryGetValue<int>(out var i)) { d = i; return true; }
        return v.TryGetValue<long>(out var l) && (d = l) == l;
    }

    // Only the known keys are copied.
    public static JsonObject? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // Any number of 1 or more passes, including 1.5, but the output always records v as 1.
        if (!IsNumber(o["v"], out var v) || v < 1) return null;
        // "file" may be absent; if present, it must equal FileName exactly.
        if (o.ContainsKey("file") && Str(o["file"]) != FileName) return null;
        var reportedAt = Iso(o["reportedAt"]);
        var state = Str(o["state"]);
        // reportedAt and a listed state are the only required fields.
        if (reportedAt == null || state == null || Array.IndexOf(States, state) < 0) return null;
        var s = new JsonObject { ["v"] = 1, ["file"] = FileName, ["state"] = state };
        // A reason survives only in its allowed pairing, so "payment-open" on an error state is
        // dropped.
        if (Reason(state, Str(o["reason"])) is { } reason) s["reason"] = reason;
        var applied = Mark(o["applied"], true);
        var received = Mark(o["received"], false);
        if (applied != null) s["applied"] = applied;
        if (received != null) s["received"] = received;
        // Internal invariants only.
        if (state == "applied" && applied == null) return null;
        if (state == "deferred" && received == null) return null;
        if (o["workspace"] is JsonObject w)
        {
            var ws = new JsonObject();
            if (Str(w["id"]) is { } wid && WsIdRe.IsMatch(wid)) ws["id"] = wid;
            // rev must be a whole, non-negative value within int range: 3.0 is stored as 3, while
            // 3.5 or -1 is dropped.
            if (IsNumber(w["rev"], out var wr) && wr >= 0 && wr == Math.Floor(wr) && wr <= int.MaxValue) ws["rev"] = (int)wr;
            if (Str(w["source"]) is { } src && Array.IndexOf(WorkspaceSources, src) >= 0) ws["source"] = src;
            // A workspace without a valid source is discarded entirely, even when id or rev is
            // valid.
            if (ws.ContainsKey("source")) s["workspace"] = ws;
        }
        if (Names(o["overrides"]) is { } ov) s["overrides"] = ov;
        if (Names(o["unknown"]) is { } un) s["unknown"] = un;
        if (Iso(o["checkedAt"]) is { } ca) s["checkedAt"] = ca;
        s["reportedAt"] = reportedAt;
        return s;
    }

    /// <summary>
    /// checkedAt takes precedence over reportedAt when it is present.
    /// </summary>
    private static long Observed(JsonObject s) =>
        ParseMs(Str(s["checkedAt"]) ?? Str(s["reportedAt"])) ?? 0;

    // Observation, not idempotency.
    public static JsonObject? Merge(JsonNode? prevRaw, JsonNode? nextRaw, long nowMs)
    {
        var prev = Sanitize(prevRaw);
        var next = Sanitize(nextRaw);
        // An invalid next keeps prev; if both are invalid, the result is null.
        if (next == null) return prev;
        if (prev == null) return next;
        var pa = Observed(prev);
        var pb = Observed(next);
        // Example: with nowMs 0, a prev observed at 90000000 exceeds 86400000, so next wins even
        // if it is older.
        if (pa > nowMs + FutureSkewMs) return next;
        // On equal observation times, next wins.
        return pb >= pa ? next : prev;
    }

    // Dedup key includes state/reason.
    public static string Key(JsonObject? s)
    {
        // Timestamps and via are left out, so records that differ only in times produce the same
        // key and are not reported again.
        if (s == null) return "";
        var ws = s["workspace"] as JsonObject;
        return string.Join("|", new[]
            {
                NodeText(s["state"]), NodeText(s["reason"]),
                NodeText((s["applied"] as JsonObject)?["rev"]),
                NodeText((s["received"] as JsonObject)?["rev"]),
                NodeText(ws?["id"]), NodeText(ws?["rev"]), NodeText(ws?["source"]),
                NamesText(s["overrides"]), NamesText(s["unknown"]),
            });
    }

    public static PosSettingsReportDue Due(JsonNode? prevRaw, JsonNode? mineRaw, long nowMs)
    {
        var mine = Sanitize(mineRaw);
        // An invalid record is never due, and a missing or invalid previous report makes it due
        // immediately.
        if (mine == null) return new(false, null);
        var prev = Sanitize(prevRaw);
        if (prev == null) return new(true, null);
        if (Key(prev) == Key(mine)) return new(false, null);
        // Example: a previous report made 5000 ms ago with a different key gives Due false and
        // WaitMs 10000.
        var elapsed = nowMs - (ParseMs(Str(prev["reportedAt"])) ?? 0);
        // A previous reportedAt more than a day in the future makes a report due now instead of
        // waiting.
        if (elapsed >= ReportMinMs || elapsed < -86400000) return new(true, null);
        return new(false, Math.Max(0, ReportMinMs - elapsed));
    }

    // UI-only. lastSeenAt comes from the entry, never the file.
    public static JsonObject ApplyView(JsonObject? entry, string? desiredRev, JsonObject? assignment, long nowMs)
    {
        var s = Sanitize(entry?["settings"]);
        var lastSeen = Str(entry?["lastSeenAt"]);
        var seenMs = ParseMs(lastSeen);
        // Example: lastSeenAt 40 minutes ago is 2400000 ms, which is above OfflineMs, so offline
        // is true; a missing lastSeenAt also counts as offline.
        var offline = seenMs == null || nowMs - seenMs.Value > OfflineMs;
        var v = new JsonObject
        {
            ["status"] = "silent",
            ["offline"] = offline,
            ["lastSeenAt"] = seenMs != null ? lastSeen : null,
        };
        // Without valid settings, only status "silent", offline and lastSeenAt are returned.
        if (s == null) return v;
        var ap = s["applied"] as JsonObject;
        var rc = s["received"] as JsonObject;
        var state = Str(s["state"]);
        v["reportedAt"] = Str(s["reportedAt"]);
        if (ap != null) v["appliedRev"] = Str(ap["rev"]);
        if (Str(ap?["at"]) is { } at) v["appliedAt"] = at;
        if (rc != null) v["receivedRev"] = Str(rc["rev"]);
        if (Str(s["reason"]) is { } reason) v["reason"] = reason;
        // The arrays already have s as their parent, and a JsonNode can have only one parent, so
        // they are cloned before being attached to v.
        if (s["overrides"] as JsonArray is { } ov) v["overrides"] = ov.DeepClone();
        if (s["unknown"] as JsonArray is { } un) v["unknown"] = un.DeepClone();
        var appliedRev = Str(ap?["rev"]);
        var receivedRev = Str(rc?["rev"]);
        // Checks run in order. Example: desired "r2", applied "r1", received "r2" and state
        // "deferred" give "deferred". When neither revision matches, offline takes precedence over
        // error.
        v["status"] = desiredRev == null ? "unknown"
            : appliedRev == desiredRev ? "applied"
            : receivedRev == desiredRev ? (state == "deferred" ? "deferred" : state == "error" ? "error" : "applying")
            : offline ? "offline"
            : state == "error" ? "error" : "waiting";
        if (s["workspace"] as JsonObject is { } ws)
        {
            var candidate = Str(ws["source"]);
            var candId = Str(ws["id"]);
            var match = new JsonObject { ["source"] = candidate };
            if (candId != null) match["id"] = candId;
            // Without an assignment or a candidate id the match is "unknown". An equal workspaceId
            // gives "same"; otherwise a local or role source gives "chosen" and any other source
            // gives "other".
            match["match"] = assignment == null || candId == null ? "unknown"
                : Str(assignment["workspaceId"]) == candId ? "same"
                : candidate == "local" || candidate == "role" ? "chosen" : "other";
            v["workspace"] = match;
        }
        return v;
    }

    /// <summary>
    /// Ordinal and therefore case-sensitive: a top-level "Version" key would be reported as
    /// unsupported.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownSections = new HashSet<string>(StringComparer.Ordinal)
    {
        "version", "updatedAt", "locationId", "appearanceBy", "appearance", "firstRun", "defaultsRev",
        "screenLayout", "workspaces", "workspaceRouting", "customerScreen", "quickMenuTabs",
        "quickTiles", "tileOrder", "printDocs",
    };
    public static readonly IReadOnlyList<string> PcTicketSides = new[] { "left", "right" };

    // Names present in the file this build cannot preserve.
    public static IReadOnlyList<string> PcUnsupported(JsonObject? root)
    {
        if (root == null) return [];
        var list = new List<string>();
        // Keys that fail NameRe are skipped, not reported.
        foreach (var (key, _) in root) if (!KnownSections.Contains(key) && NameRe.IsMatch(key)) list.Add(key);
        if (root["appearance"] is JsonObject ap)
        {
            // A ticketSide string other than left or right is flagged, and feedbackHaptics set to
            // "on" is flagged.
            if (ap["ticketSide"] is { } ts && Str(ts) is { } side && !PcTicketSides.Contains(side)) list.Add("appearance.ticketSide");
            if (ap["feedbackHaptics"] is { } fh && Str(fh) == "on") list.Add("appearance.feedbackHaptics");
        }
        // Results are de-duplicated, sorted and capped the same way as Names.
        return list.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxNames).ToList();
    }

    public static JsonObject Build(PosSettingsReport r, string reportedAt)
    {
        var o = new JsonObject { ["v"] = 1, ["file"] = FileName, ["state"] = r.State, ["reportedAt"] = reportedAt };
        if (r.Reason != null) o["reason"] = r.Reason;
        if (r.AppliedRev != null) o["applied"] = new JsonObject { ["rev"] = r.AppliedRev, ["at"] = r.AppliedAt, ["via"] = r.AppliedVia };
        // received is written only when it differs from the applied revision, so the two marks
        // never repeat one rev.
        if (r.ReceivedRev != null && r.ReceivedRev != r.AppliedRev) o["received"] = new JsonObject { ["rev"] = r.ReceivedRev, ["at"] = r.ReceivedAt };
        if (r.WorkspaceSource != null)
        {
            var ws = new JsonObject { ["source"] = r.WorkspaceSource };
            if (r.WorkspaceId != null) ws["id"] = r.WorkspaceId;
            if (r.WorkspaceRev is { } wr) ws["rev"] = wr;
            o["workspace"] = ws;
        }
        if (r.Overrides is { Count: > 0 } ov) o["overrides"] = new JsonArray(ov.Select(x => JsonValue.Create(x)).Cast<JsonNode>().ToArray());
        if (r.Unknown is { Count: > 0 } un) o["unknown"] = new JsonArray(un.Select(x => JsonValue.Create(x)).Cast<JsonNode>().ToArray());
        if (r.CheckedAt != null) o["checkedAt"] = r.CheckedAt;
        // The built object goes through Sanitize, so an invalid at, via or reason is dropped just
        // as it would be from a file.
        return Sanitize(o)!;
    }

    /// <summary>
    /// Object keys are sorted ordinally at every level while array order is kept, so key order does
    /// not change the output.
    /// </summary>
    public static string Canon(JsonNode? n)
    {
        var sb = new StringBuilder();
        void Write(JsonNode? x)
        {
            switch (x)
            {
                case null: sb.Append("null"); break;
                case JsonArray arr:
                    sb.Append('[');
                    for (var i = 0; i < arr.Count; i++) { if (i > 0) sb.Append(','); Write(arr[i]); }
                    sb.Append(']'); break;
                case JsonObject obj:
                {
                    sb.Append('{'); var first = true;
                    foreach (var (k, v) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // The key is written through JsonValue so that it is quoted and escaped as
                        // a JSON string.
                        sb.Append(JsonValue.Create(k)!.ToJsonString()).Append(':'); Write(v);
                    }
                    sb.Append('}'); break;
                }
                default:
                    // Numbers are rewritten via double with "R", so 1 and 1.0 both print as 1.
                    if (x.GetValueKind() == JsonValueKind.Number && IsNumber(x, out var d))
                        sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    else
                        sb.Append(x.ToJsonString());
                    break;
            }
        }
        Write(n);
        return sb.ToString();
    }

    /// <summary>
    /// A missing node and a JSON null both give "null" in Key.
    /// </summary>
    internal static string NodeText(JsonNode? n) => n?.ToJsonString() ?? "null";

    /// <summary>
    /// Names are joined with commas without escaping; a non-array gives an empty string.
    /// </summary>
    internal static string NamesText(JsonNode? n) =>
        n is JsonArray a ? string.Join(",", a.Select(Str)) : "";
}

}
