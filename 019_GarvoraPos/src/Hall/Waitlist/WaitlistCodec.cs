using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>
/// Wire codec for <c>table-waitlist/&lt;LOCATION&gt;.json</c> — pure and deterministic. Sibling of
/// the table-reservations codec.
///
/// Every entry logs exactly one lifecycle transition (queued → invited → seated / left / no_show),
/// see <see cref="WaitlistStatus"/>.
///
/// Unlike the reservations codec this one isn't byte-identical to any other namespace's codec —
/// there is no back-office waitlist view yet. The POS is the only writer; keep the encoder
/// deterministic (ordinal comparisons, fixed field order) so the file diffs cleanly.
/// </summary>
public static class WaitlistCodec
{
    /// <summary>A closed entry rolls off this long after its <c>closedAt</c> — pruned on every
    /// write so the file stays small.</summary>
    public const int KeepClosedHours = 12;

    /// <summary>Hard cap on the entries array after pruning (KeepClosedHours + the live queue).
    /// Real floors peak in the low hundreds; this only guards a runaway writer.</summary>
    public const int MaxEntries = 200;

    /// <summary>Owner path — admin-writable, read-only to agents. Never shared with tablet agents:
    /// it holds guest phone numbers.</summary>
    public static string Path(string ownerId, string locationId) =>
        $"users/{ownerId}/table-waitlist/{locationId.ToUpperInvariant()}.json";

    /// <summary>
    /// Same file as Path minus the users/{ownerId}/ prefix. The location id is upper-cased in both,
    /// so "abc" and "ABC" share one file.
    /// </summary>
    public static string OwnerFile(string locationId) =>
        "table-waitlist/" + locationId.ToUpperInvariant() + ".json";

    /// <summary>
    /// Always UTC with exactly three fraction digits and a literal Z, using invariant culture so
    /// the text doesn't vary by device. For example, 0 gives "1970-01-01T00:00:00.000Z".
    /// </summary>
    public static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
                      .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Parses an RFC-3339 timestamp; null on anything unparseable. "Z" means UTC — never
    /// read it as device-local.</summary>
    public static long? Ms(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // AssumeUniversal reads a timestamp with no offset as UTC, not device-local.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>
    /// Object members a waitlist entry's known fields claim — the entry mirror of
    /// <see cref="WaitlistFile"/>'s. Anything else rides in <see cref="WaitlistEntry.Extra"/>.
    /// No version integer rides on entries (unlike reservations): no peer parses this file.
    /// </summary>
    private static readonly HashSet<string> EntryKeys = new(StringComparer.Ordinal)
    {
        "id", "name", "phone", "partySize", "quotedWaitMin", "status", "createdAt",
        "invitedAt", "closedAt", "comment", "codeId", "tableLabel", "reservationId",
        "ticketNo", "closedBy", "requeuedAt",
    };

    /// <summary>File-level members the owner writer reads/owns; any other top-level member is
    /// preserved verbatim in <see cref="WaitlistFile.Extra"/>.</summary>
    private static readonly HashSet<string> FileKeys = new(StringComparer.Ordinal)
    {
        "version", "updatedAt", "entries", "settings",
    };

    /// <summary>
    /// Wire → file. Malformed or non-object input yields <see cref="WaitlistFile.Empty"/> (the
    /// "not even there" reading); sanitizes every entry; de-duplicates ids (first wins); keeps
    /// <c>settings</c>, every unknown file-level member, and every unknown per-entry member
    /// verbatim.
    /// </summary>
    public static WaitlistFile Parse(string? text)
    {
        // Blank text reads the same as a missing file.
        if (string.IsNullOrWhiteSpace(text)) return WaitlistFile.Empty;
        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (JsonException) { return WaitlistFile.Empty; }
        // A root that is an array or a scalar also reads as an empty file.
        if (root is not JsonObject o) return WaitlistFile.Empty;

        var entries = new List<WaitlistEntry>();
        if (o["entries"] is JsonArray arr)
        {
            // Ordinal set, so ids differing only in case are distinct. The first occurrence wins,
            // and a later duplicate is dropped together with its unknown members.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in arr)
            {
                var e = SanitizeEntry(n);
                if (e is not null && seen.Add(e.Id)) entries.Add(e);
            }
        }

        // A non-object settings member counts as absent. RawSettings is then null, so Encode omits
        // settings and Settings falls back to defaults.
        var s = o["settings"] as JsonObject;

        // Unknown file-level members (none today) ride through a write untouched.
        JsonObject? extra = null;
        // FileKeys are skipped, so a stored version or updatedAt never reaches Extra. Encode
        // writes both fresh.
        foreach (var (k, v) in o)
        {
            if (FileKeys.Contains(k)) continue;
            (extra ??= new JsonObject())[k] = v?.DeepClone();
        }

        return new WaitlistFile
        {
            UpdatedAt = Str(o["updatedAt"], 40),
            Entries = entries,
            RawSettings = s?.DeepClone() as JsonObject,
            Settings = SanitizeSettings(s),
            Extra = extra,
        };
    }

    public static WaitlistEntry? SanitizeEntry(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var id = Str(o["id"], 64);
        // A missing, non-string or empty id drops the whole entry. Ids are cut to 64 chars, so two
        // ids that share their first 64 chars collapse and the first one wins.
        if (id.Length == 0) return null;

        // Unknown fields round-trip verbatim (forward compatibility).
        JsonObject? extra = null;
        foreach (var (k, v) in o)
        {
            if (EntryKeys.Contains(k)) continue;
            (extra ??= new JsonObject())[k] = v?.DeepClone();
        }

        // Cut to 16 chars before the check. Any unrecognised status reads as "queued".
        var status = Str(o["status"], 16);
        return new WaitlistEntry
        {
            Id = id,
            Name = Str(o["name"], 120),
            Phone = Str(o["phone"], 40),
            PartySize = Int(o["partySize"], 2, 1, 99),
            QuotedWaitMin = Int(o["quotedWaitMin"], 0, 0, 600),
            Status = WaitlistStatus.All.Contains(status) ? status : "queued",
            CreatedAt = Str(o["createdAt"], 40) is { Length: > 0 } c ? c : Iso(0),
            InvitedAt = Opt(o["invitedAt"], 40),
            ClosedAt = Opt(o["closedAt"], 40),
            Comment = Opt(o["comment"], 500),
            CodeId = Opt(o["codeId"], 64),
            TableLabel = Opt(o["tableLabel"], 40),
            ReservationId = Opt(o["reservationId"], 64),
            TicketNo = Int(o["ticketNo"], 0, 0, 9999),
            ClosedBy = Str(o["closedBy"], 8) == "auto" ? "auto" : null,
            RequeuedAt = Opt(o["requeuedAt"], 40),
            Extra = extra,
        };
    }

    public static WaitlistSettings SanitizeSettings(JsonObject? r)
    {
        // Each field falls back or clamps on its own. An out-of-range value is clamped, not
        // defaulted, so noShowMin 500 becomes 120. A non-boolean autoNoShow keeps the default.
        var d = WaitlistSettings.Default;
        if (r is null) return d;

        return new WaitlistSettings(
            Int(r["noShowMin"], d.NoShowMin, 1, 120),
            r["autoNoShow"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : d.AutoNoShow,
            Int(r["autoLeaveMin"], d.AutoLeaveMin, 0, 600),
            Int(r["upcomingRsvMin"], d.UpcomingRsvMin, 0, 240),
            Int(r["defaultTurnMin"], d.DefaultTurnMin, 10, 300));
    }

    /// <summary>Canonical, deterministic encoder: file members first (preserved verbatim), then
    /// <c>updatedAt</c>, the pruned <c>entries</c>, then <c>settings</c> (untouched when present —
    /// the POS never writes it).</summary>
    public static string Encode(WaitlistFile file, long now)
    {
        var o = new JsonObject();
        // Extra goes first, so the known members assigned below overwrite any same-named key it
        // carries.
        if (file.Extra is { } x) foreach (var (k, v) in x) o[k] = v?.DeepClone();
        o["version"] = 1;
        o["updatedAt"] = Iso(now);
        var arr = new JsonArray();
        // Pruning runs on every encode, so a write can drop entries that Parse returned.
        foreach (var e in Prune(file.Entries, now)) arr.Add(EncodeEntry(e));
        o["entries"] = arr;
        // Settings are written from the raw copy, not the sanitized one. Out-of-range values
        // therefore stay in the file and are clamped only on read.
        if (file.RawSettings is { } s) o["settings"] = s.DeepClone();
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // ── shared helpers ──

    /// <summary>Rebuilds one entry's object: the unknown members first, verbatim, then the known
    /// fields, so a re-encode keeps the unknowns but never lets an unknown key override a known
    /// field.</summary>
    public static JsonObject EncodeEntry(WaitlistEntry e)
    {
        var o = new JsonObject();
        if (e.Extra is { } x) foreach (var (k, v) in x) o[k] = v?.DeepClone();
        o["id"] = e.Id;
        o["name"] = e.Name;
        o["phone"] = e.Phone;
        o["partySize"] = e.PartySize;
        o["quotedWaitMin"] = e.QuotedWaitMin;
        o["status"] = e.Status;
        o["createdAt"] = e.CreatedAt;
        Put(o, "invitedAt", e.InvitedAt);
        Put(o, "closedAt", e.ClosedAt);
        Put(o, "comment", e.Comment);
        Put(o, "codeId", e.CodeId);
        Put(o, "tableLabel", e.TableLabel);
        Put(o, "reservationId", e.ReservationId);
        // Remove, rather than skip, so a same-named key copied from Extra cannot survive when the
        // field is empty. A TicketNo of 0 means none.
        if (e.TicketNo > 0) o["ticketNo"] = e.TicketNo; else o.Remove("ticketNo");
        Put(o, "closedBy", e.ClosedBy == "auto" ? "auto" : null);
        Put(o, "requeuedAt", e.RequeuedAt);
        return o;
    }

    /// <summary>
    /// Drops CLOSED entries older than <see cref="KeepClosedHours"/> by <c>closedAt</c> (falling
    /// back to <c>createdAt</c>; an unparseable timestamp keeps the entry), then caps the array at
    /// <see cref="MaxEntries"/> keeping the NEWEST. Live-status entries are never dropped by the age
    /// rule, but the hard count cap does apply to them: a floor 200-deep in the queue is already an
    /// operations disaster, and a runaway peer can't grow the file without bound. Deterministic
    /// (recomputed from the entries, never retained) so concurrent writers converge.
    /// </summary>
    public static IReadOnlyList<WaitlistEntry> Prune(IReadOnlyList<WaitlistEntry> entries, long now)
    {
        // 12 h is 43,200,000 ms. With now = 50,000,000, a closed entry stays while its timestamp
        // is at least 6,800,000.
        var keepAfter = now - KeepClosedHours * 3_600_000L;
        var aged = entries.Where(e => !WaitlistStatus.IsClosed(e.Status)
                                   || (Ms(string.IsNullOrEmpty(e.ClosedAt) ? e.CreatedAt : e.ClosedAt) ?? long.MaxValue) >= keepAfter).ToList();
        // Under the cap the input order is kept. Over it, entries come out newest first. An
        // unparseable createdAt counts as 0, so it sorts oldest and goes first. The sort is
        // stable, so ties keep input order.
        if (aged.Count <= MaxEntries) return aged;
        return aged.OrderByDescending(e => Ms(e.CreatedAt) ?? 0).Take(MaxEntries).ToList();
    }

    private static void Put(JsonObject o, string key, string? value)
    {
        if (string.IsNullOrEmpty(value)) o.Remove(key); else o[key] = value;
    }

    private static string Str(JsonNode? v, int max)
    {
        // Numbers, booleans and null all read as "". A numeric id therefore drops the entry.
        if (v is not JsonValue jv || !jv.TryGetValue<string>(out var s)) return "";
        return s.Length <= max ? s : s[..max];
    }

    private static string? Opt(JsonNode? v, int max)
    {
        var s = Str(v, max);
        return s.Length > 0 ? s : null;
    }

    private static int Int(JsonNode? v, int def, int lo, int hi)
    {
        double d;
        // Accepts JSON numbers and numeric strings. Round half away from zero, then clamp: "4.5"
        // gives 5, and a partySize of 0 gives 1.
        if (v is JsonValue jv && jv.TryGetValue<double>(out var dbl)) d = dbl;
        else if (v is JsonValue sv && sv.TryGetValue<string>(out var s)
                 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) d = p;
        else return def;
        // double.TryParse accepts "NaN" and "Infinity", so these are caught here. Clamping before
        // the cast keeps a value like 1e12 from overflowing int; it becomes hi.
        if (double.IsNaN(d) || double.IsInfinity(d)) return def;
        return (int)Math.Min(hi, Math.Max(lo, Math.Round(d, MidpointRounding.AwayFromZero)));
    }
}
