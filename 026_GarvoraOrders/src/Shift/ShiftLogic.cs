using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders;

namespace Garvora.Orders.Shift;

/// <summary>
/// Pure, platform-free shift/clock rules. No UI, I/O or globals: callers supply the zone
/// and the current instant.
/// </summary>
public static class ShiftLogic
{
    /// <summary>>20 h on the clock with no clock-out ⇒ the shift is flagged forgotten from
    /// the clock-in fact. Exact boundary is >, not ≥.</summary>
    public const long ForgottenAfterHours = 20;

    /// <summary>Lifetime of a terminal proof: 2 minutes.</summary>
    public const long TerminalProofTtlMs = 120_000;

    /// <summary>
    /// Wire form of a clock action; any value other than In, Out or BreakStart maps to "break-end".
    /// </summary>
    public static string Wire(this ClockAction a) => a switch
    {
        ClockAction.In         => "in",
        ClockAction.Out        => "out",
        ClockAction.BreakStart => "break-start",
        _                      => "break-end",
    };

    /// <summary>Per-location gate; unknown/missing ⇒ warn.</summary>
    public static ClockGate ParseGate(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "off"      => ClockGate.Off,
        "strict"   => ClockGate.Strict,
        "terminal" => ClockGate.Terminal,
        _          => ClockGate.Warn,
    };

    /// <summary>Parses a stored ISO instant (…Z or ±hh:mm, any precision); null when absent or unparseable.</summary>
    public static DateTimeOffset? ParseInstant(string? raw)
    {
        // Whitespace-only input is treated like absent input and yields null.
        string? s = raw?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // Strings without an offset are read as UTC, and every result is normalized to offset
        // zero, so parsed instants compare directly.
        return DateTimeOffset.TryParse(
            s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset at)
                ? at : (DateTimeOffset?)null;
    }

    /// <summary>
    /// Resolves a zone id, falling back to <paramref name="fallback"/> for null, blank,
    /// unknown or malformed ids.
    /// </summary>
    public static TimeZoneInfo ZoneOf(string? timezone, TimeZoneInfo fallback)
    {
        string? tz = timezone?.Trim();
        if (string.IsNullOrEmpty(tz)) return fallback;
        // Only lookup failures fall back; any other exception from the lookup still propagates.
        try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return fallback; }
    }

    /// <summary>Instant → wall time in the given zone.</summary>
    public static DateTimeOffset InZone(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone);

    /// <summary>Current instant rendered in <paramref name="zone"/> as yyyy-MM-dd.</summary>
    public static string TodayIn(TimeZoneInfo zone, DateTimeOffset now) =>
        InZone(now, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Local midnight of a yyyy-MM-dd in the zone's offset for that day.</summary>
    public static DateTimeOffset StartOfDay(string date, TimeZoneInfo zone)
    {
        // Throws FormatException unless the input is exactly yyyy-MM-dd; there is no null fallback
        // here.
        var d = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The offset is taken at local midnight, so on a DST-change day it is the offset in force
        // at 00:00, not later in the day.
        return new DateTimeOffset(d, zone.GetUtcOffset(d));
    }

    /// <summary>
    /// Clock-projection months (yyyy-MM) relevant to a local date: days 1–2 of a month also
    /// read the previous month, so a night shift started there is fetched. Every other day
    /// reads just its own month.
    /// </summary>
    public static IReadOnlyList<string> ClockMonths(string date)
    {
        // Shorter input is returned whole as its own "month" rather than rejected.
        string own = date.Length >= 7 ? date[..7] : date;
        // The band (day 1–2 of a month) is exactly where another zone names the night's
        // start-day differently; 3rd+ can never match it, so they read 1 projection.
        if (date.Length < 10
            || !int.TryParse(date.AsSpan(8, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int d)
            || d > 2)
            return new[] { own };
        // Example: "2024-03-02" gives ["2024-03", "2024-02"], and "2024-01-01" rolls back to
        // "2023-12".
        DateTime prev = DateTime.ParseExact(own + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture)
                                .AddMonths(-1);
        return new[] { own, prev.ToString("yyyy-MM", CultureInfo.InvariantCulture) };
    }

    /// <summary>The staff member's single OPEN shift (ActualStart set, ActualEnd not —
    /// open-break is a state of a shift, not a shift kind). Several opens (a lost race)
    /// resolve to the latest start.</summary>
    public static StaffShift? OpenShiftOf(IEnumerable<StaffShift> shifts, string sub) =>
        shifts
            .Where(s => s.EmployeeSub == sub
                        && !string.IsNullOrWhiteSpace(s.ActualStart)
                        && string.IsNullOrWhiteSpace(s.ActualEnd))
            .OrderByDescending(s => s.ActualStart, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>The open break of a shift (End absent), or null.</summary>
    public static StaffShiftBreak? OpenBreakOf(StaffShift shift) =>
        shift.Breaks.FirstOrDefault(b => string.IsNullOrWhiteSpace(b.End));

    /// <summary>Button state derived from the open shift and its open break.</summary>
    public static ShiftStatus StatusOf(StaffShift? open, DateTimeOffset now)
    {
        // A shift whose ActualStart is set but unparseable counts as not started.
        DateTimeOffset? start = open is null ? null : ParseInstant(open.ActualStart);
        if (start is not { } s) return new ShiftStatus.NotStarted();
        // A break whose Start does not parse is ignored, and the shift shows as on shift.
        StaffShiftBreak? brk = OpenBreakOf(open!);
        if (brk is not null && ParseInstant(brk.Start) is { } b)
            return new ShiftStatus.OnBreak(open!, s, b);
        // Example: clocked in at 08:00, the flag appears only after 04:00 two days later minus
        // four hours, i.e. strictly after 04:00 the next day; at exactly 20 h it is still false.
        return new ShiftStatus.OnShift(open!, s, now > s.AddHours(ForgottenAfterHours));
    }

    /// <summary>
    /// The member's PLANNED shifts for a yyyy-MM-dd: PlannedStart and PlannedEnd both set,
    /// ordered by PlannedStart (ordinal). Rows without planned times are skipped.
    /// </summary>
    public static IReadOnlyList<StaffShift> PlannedFor(IEnumerable<StaffShift> shifts, string sub, string date) =>
        shifts.Where(s => s.EmployeeSub == sub && s.Date == date
                          && !string.IsNullOrWhiteSpace(s.PlannedStart)
                          && !string.IsNullOrWhiteSpace(s.PlannedEnd))
              .OrderBy(s => s.PlannedStart, StringComparer.Ordinal)
              .ToList();

    /// <summary>Wall "HH:mm" for an instant in the zone.</summary>
    public static string ClockTime(DateTimeOffset at, TimeZoneInfo zone) =>
        InZone(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Geo policy from the location gate AND presence of terminal proof.</summary>
    public static GeoNeed GeoNeedOf(ClockGate gate, bool hasTerminalProof) =>
        hasTerminalProof ? GeoNeed.None
            : gate == ClockGate.Strict ? GeoNeed.Required
            : gate == ClockGate.Warn   ? GeoNeed.IfGranted
            : GeoNeed.None;

    /// <summary>Maps a projector/transport error code to the typed domain error (unknown ⇒ Unknown).</summary>
    public static ClockError ParseClockError(int status, JsonObject? body)
    {
        // Reads a numeric field as double; missing, non-numeric or non-value nodes give null.
        double? Num(string k) => (body?[k] as JsonValue) is { } v && v.TryGetValue<double>(out double d)
            ? d : (double?)null;
        // The cast truncates toward zero, so 2.9 becomes 2.
        int? Int(string k) => Num(k) is { } d ? (int)d : (int?)null;
        string? code = Str(body?["error"]);
        // A known body code always wins over the HTTP status, so only bodies without a recognised
        // code reach the status mapping.
        switch (code)
        {
            // The attached shift is optional; a missing or malformed shift yields AlreadyIn(null).
            case "already_clocked_in":          return new ClockError.AlreadyIn(ShiftFrom(body?["shift"]));
            case "not_clocked_in":              return new ClockError.NotIn();
            case "already_on_break":            return new ClockError.AlreadyOnBreak();
            case "not_on_break":                return new ClockError.NotOnBreak();
            case "break_limit_reached":         return new ClockError.BreakLimit(Int("limit"));
            case "terminal_required":           return new ClockError.TerminalRequired();
            case "invalid_terminal":            return new ClockError.InvalidTerminal();
            case "terminal_location_mismatch":  return new ClockError.TerminalLocationMismatch();
            // Zero, negative or missing distances and radii become null, so callers can tell "no
            // figure" apart from a real value.
            case "clock_outside_location":      return new ClockError.OutsideLocation(
                                                    Num("distanceM") is { } dm and > 0 ? dm : null,
                                                    Num("radiusM") is { } rm and > 0 ? rm : null);
            case "timesheet_locked":            return new ClockError.TimesheetLocked();
            case "invalid_pin":                 return new ClockError.InvalidPin();
            case "pin_locked":                  return new ClockError.PinLocked(Int("retryAfterSec"));
            case "employees_only":              return new ClockError.EmployeesOnly();
            // A compare-and-swap conflict is reported like a gateway transient, as Busy.
            case "cas_conflict":                return new ClockError.Busy();
            case "open_checks_on_clock_out":    return OpenChecksFrom(body);
            default:
                // Transport statuses the projector never produced. 502/503/504 are the
                // generic gateway-transient family.
                return status switch
                {
                    0                       => new ClockError.Network(),
                    401                     => new ClockError.SignedOut(),
                    429                     => new ClockError.PinLocked(null),
                    502 or 503 or 504       => new ClockError.Busy(),
                    _                       => new ClockError.Unknown(status, code),
                };
        }
    }

    private static ClockError.OpenChecks OpenChecksFrom(JsonObject? body)
    {
        // A missing or non-array "orders" gives an empty list rather than an error.
        var orders = (body?["orders"] as JsonArray) ?? new JsonArray();
        // Entries without a non-blank orderId are dropped; number and table label may be null.
        IReadOnlyList<OpenCheckOrder> parsed = orders.OfType<JsonObject>()
            .Select(o => NonBlank(o["orderId"]) is { } id ? new OpenCheckOrder(id, NonBlank(o["orderNumber"]), NonBlank(o["tableLabel"])) : null)
            .OfType<OpenCheckOrder>().ToList();
        // approverNeeded is true only for a JSON boolean true; strings like "true" count as false.
        return new ClockError.OpenChecks(
            Str(body?["mode"]) == "approve", parsed, body?["cashShift"] is JsonObject,
            body?["approverNeeded"] is JsonValue hv && hv.TryGetValue<bool>(out bool h) && h);
    }

    internal static StaffShift? ShiftFrom(JsonNode? node)
    {
        if (node is not JsonObject) return null;
        // The node is re-serialised and parsed as a typed shift; a shape mismatch gives null
        // instead of throwing.
        try { return Garvora.Core.Json.GarvoraJson.Deserialize<StaffShift>(node.ToJsonString()); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Transport transients (network failure / gateway <c>502–504</c>) that are retryable.
    /// Projector domain errors are NOT transient and must never be replayed.
    /// </summary>
    public static bool IsRetryable(int status) => status == 0 || status is 502 or 503 or 504;

    /// <summary>
    /// Extracts the signed terminal proof (<c>tp=&lt;payload&gt;.&lt;mac&gt;</c>) from an
    /// operation QR. Accepts the bare value or a full URL with a <c>tp</c> query parameter;
    /// returns null for anything that isn't a well-formed proof.
    /// </summary>
    public static TerminalProof? ParseTerminalProof(string? raw)
    {
        // Null and whitespace-only input both end up as the empty string here and return null.
        string s = raw?.Trim() ?? "";
        if (s.Length == 0) return null;
        var m = TpParam.Match(s);
        string value;
        // The query parameter is percent-decoded first; a malformed escape rejects the whole
        // proof.
        if (m.Success)
            try { value = Uri.UnescapeDataString(m.Groups[1].Value); }
            catch (UriFormatException) { return null; }
        else value = s.StartsWith("tp=", StringComparison.Ordinal) ? s[3..] : s;
        var v = TpValue.Match(value.Trim());
        if (!v.Success) return null;
        // The MAC is lowercased, so hex case in the code does not affect the stored proof.
        string mac = v.Groups[2].Value.ToLowerInvariant();
        // Only 8- or 32-hex-digit MACs are accepted; the length decides which of the two slots is
        // filled, and the other stays null.
        if (mac.Length is not (8 or 32)) return null;
        return new TerminalProof(v.Groups[1].Value, mac.Length == 8 ? mac : null, mac.Length == 32 ? mac : null);
    }

    /// <summary>
    /// Whether the clock-in reminder should appear: not clocked in, own open orders, a
    /// planned shift or an active gate, and not dismissed today.
    /// </summary>
    public static bool ShouldRemind(bool loaded, ShiftStatus status, int myOpenOrders,
                                    bool plannedToday, ClockGate gate, string today,
                                    string? dismissedOn, bool isOwner) =>
        loaded && !isOwner && status is ShiftStatus.NotStarted
        && myOpenOrders > 0 && (plannedToday || gate != ClockGate.Off)
        && dismissedOn != today;

    /// <summary>
    /// The value stops at the next &amp;, # or whitespace, so other query parameters and fragments
    /// are excluded.
    /// </summary>
    private static readonly Regex TpParam = new(@"[?&]tp=([^&#\s]+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Payload is 3–64 URL-safe base64 characters; the MAC must be hex only.
    /// </summary>
    private static readonly Regex TpValue = new(@"^([A-Za-z0-9_-]{3,64})\.([0-9a-fA-F]+)$", RegexOptions.CultureInvariant);

    private static string? Str(JsonNode? n) => (n as JsonValue) is { } v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// Whitespace-only strings are treated as absent.
    /// </summary>
    internal static string? NonBlank(JsonNode? n) => Str(n) is { Length: > 0 } s && !string.IsNullOrWhiteSpace(s) ? s : null;
}
