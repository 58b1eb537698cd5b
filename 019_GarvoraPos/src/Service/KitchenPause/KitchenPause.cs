using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.KitchenPause;

/// <summary>
/// Kitchen pause state — the value the <c>/admin/integrations/pause</c> endpoint returns and takes.
/// <para>
/// <c>Mode</c> is <c>open</c> | <c>closed</c> | <c>busy</c>: <c>closed</c> = not accepting at
/// all, <c>busy</c> = accepting but with extra prep time. <c>ExtraPrepMinutes</c> only applies with <c>busy</c>.
/// </para>
/// <para>Pure, so callers can hold/compare states freely.</para>
/// </summary>
/// <param name="Paused">Whether this state means the kitchen is not taking orders.</param>
/// <param name="Mode"><c>open</c> | <c>closed</c> | <c>busy</c>.</param>
/// <param name="Until">ISO instant the state ends, or <c>null</c> for indefinite.</param>
/// <param name="ExtraPrepMinutes">Extra prep time added while <c>Busy</c>; clamped 0–240 when derived from a response.</param>
/// <param name="Reason">Free text surfaced with the state.</param>
public sealed record PauseState(bool Paused, string Mode, string? Until, int ExtraPrepMinutes, string? Reason = null)
{
    /// <summary>The accepting state every endpoint normalises to.</summary>
    public static PauseState Open { get; } = new(false, "open", null, 0);

    /// <summary><see cref="Until"/> parsed, or <c>null</c> for indefinite / unparseable.</summary>
    public DateTimeOffset? UntilAt =>
        !string.IsNullOrWhiteSpace(Until)
        && DateTimeOffset.TryParse(Until, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at : null;

    /// <summary>Whether the mode is <c>busy</c>.</summary>
    public bool Busy => Mode == "busy";
}

/// <summary>The pause maths — pure, so the poll result, the pulse driver and the popup all agree.</summary>
public static class KitchenPauseLogic
{
    /// <summary>
    /// Whether a state is in force right now. A null state or <c>paused:false</c> is open regardless of <c>until</c>;
    /// an elapsed <c>until</c> reads as not active. A missing, blank or unparseable <c>until</c> is indefinite.
    /// </summary>
    public static bool Active(PauseState s, DateTimeOffset now) =>
        s is not null && s.Paused && (string.IsNullOrWhiteSpace(s.Until) || s.UntilAt is not { } at || at > now);

    /// <summary>
    /// Pause endpoint body → <see cref="PauseState"/>. <c>mode</c> absent/unknown → open when
    /// <c>paused:false</c>, else closed. Extra prep is clamped to 0–240.
    /// </summary>
    public static PauseState Parse(JsonObject? o)
    {
        if (o is null)
        {
            return PauseState.Open;
        }
        // Only a JSON boolean true counts as paused; a string "true", a number or an absent field
        // all read as not paused.
        var paused = o["paused"] is JsonValue pv && pv.TryGetValue<bool>(out var b) && b;
        // An absent or empty mode falls back on the paused flag; any other mode string is kept as
        // sent.
        var mode = Str(o["mode"]) ?? (paused ? "closed" : "open");
        var until = Str(o["until"]);
        // Non-finite values are dropped before the int cast. Example: 300.7 becomes 240, 12.9
        // becomes 12 and -5 becomes 0.
        var extra = o["extraPrepMinutes"] is JsonValue ev && ev.TryGetValue<double>(out var e) && double.IsFinite(e)
            ? (int)Math.Clamp(e, 0, 240) : 0;
        return new PauseState(paused, mode, until, extra, Str(o["reason"]));
    }

    /// <summary>
    /// Non-string values and empty strings both come back null, so they take the same fallback as
    /// an absent field.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var t) && t.Length > 0 ? t : null;

    /// <summary>
    /// <c>POST /admin/integrations/pause</c> body for a preset. <c>scope:"all"</c> always. <c>busy</c> sets
    /// <c>busyExtra</c>; <c>endOfDay</c> pauses until 23:59 local; <c>resume</c> sends <c>mode:"open"</c>.
    /// </summary>
    public static JsonObject Body(string locationId, Preset preset, DateTimeOffset nowLocal, int busyExtra = BusyExtraDefault, string? reason = null)
    {
        var j = new JsonObject { ["locationId"] = locationId };
        switch (preset)
        {
            case Preset.Busy:
                j["mode"] = "busy";
                // Busy always lasts 60 minutes; only the added prep varies.
                j["minutes"] = 60;
                // Uses the same 0–240 range as Parse, so the value sent matches what the echo can
                // report.
                j["extraPrepMinutes"] = Math.Clamp(busyExtra, 0, 240);
                break;
            case Preset.Pause30:
                j["mode"] = "closed";
                j["minutes"] = 30;
                break;
            case Preset.Pause60:
                j["mode"] = "closed";
                j["minutes"] = 60;
                break;
            case Preset.EndOfDay:
                j["mode"] = "closed";
                // An absolute end instead of minutes, because the remaining time depends on when
                // staff press the chip.
                j["until"] = EndOfDay(nowLocal);
                break;
            // Covers Resume and any enum value outside the named presets.
            default:
                j["mode"] = "open";
                break;
        }
        // Set after the switch so every preset, including Resume, carries it.
        j["scope"] = "all";
        // Resume never sends a reason. A blank or whitespace-only reason is omitted, and any other
        // reason is sent trimmed.
        if (preset != Preset.Resume && reason?.Trim() is { Length: > 0 } r)
        {
            // Cut to the first 200 UTF-16 chars.
            j["reason"] = r.Length > 200 ? r[..200] : r;
        }
        return j;
    }

    /// <summary>Today 23:59 at the POS offset, as the UTC instant the API expects — deterministic per (now, offset).</summary>
    public static string EndOfDay(DateTimeOffset nowLocal)
    {
        // Built at the caller's offset before converting. Example: at +02:00 this is 21:59Z the
        // same day, and at -05:00 it is 04:59Z the next day.
        var eod = new DateTimeOffset(nowLocal.Year, nowLocal.Month, nowLocal.Day, 23, 59, 0, nowLocal.Offset);
        // Fixed format with the invariant culture, so the text always has milliseconds and a Z
        // suffix.
        return eod.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>The look for a state: open when not active, else busy or paused.</summary>
    public static Look LookOf(PauseState s, DateTimeOffset now) =>
        !Active(s, now) ? Look.Open : s.Busy ? Look.Busy : Look.Paused;

    /// <summary>Pauser tri-state.</summary>
    public enum Look { Open, Paused, Busy }

    /// <summary>The preset chips the popup lays out. <c>Resume</c> clears.</summary>
    public enum Preset { Busy, Pause30, Pause60, EndOfDay, Resume }

    /// <summary>Added-prep chips for a busy preset.</summary>
    public static readonly int[] BusyExtraOptions = [10, 15, 20, 30, 45, 60];

    /// <summary>The default added prep.</summary>
    public const int BusyExtraDefault = 15;
}

/// <summary>
/// A pause request outcome, disjoint by what the caller does next. <c>Unavailable</c> means
/// the service is probably unreachable. <c>Rejected</c> is a definite error: state unchanged.
/// </summary>
public abstract record PauseOutcome
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so the outcomes form a
    /// closed set.
    /// </summary>
    private PauseOutcome()
    {
    }

    /// <summary>Applied and echoed back; <see cref="State"/> is the canonical state.</summary>
    public sealed record Done(PauseState State) : PauseOutcome;

    /// <summary>Definite rejection; <paramref name="Code"/> is the API <c>code</c>, or a code derived from the status without one.</summary>
    public sealed record Rejected(string Code, int Status) : PauseOutcome;

    /// <summary>Service probably unreachable; <paramref name="Detail"/> is for the log only.</summary>
    public sealed record Unavailable(string? Detail) : PauseOutcome;
}

/// <summary>
/// The client the pulse-tile driver and the command dialog share: one place to remember the last explicit answer per
/// location, and the one classification rule both honour.
/// </summary>
public sealed class KitchenPauseClient
{
    /// <summary>The pause endpoint, a relative path.</summary>
    public const string Path = "/admin/integrations/pause";

    /// <summary>
    /// Keys compare ordinally. Every read and write takes the lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, (PauseState State, DateTimeOffset At)> _last = new(StringComparer.Ordinal);
    private readonly Func<string, CancellationToken, Task<JsonObject>> get;
    private readonly Func<string, JsonObject, CancellationToken, Task<JsonObject>> post;

    /// <summary>From the staff client's two verbs; a seam keeps this assertable without an HTTP double.</summary>
    public KitchenPauseClient(
        Func<string, CancellationToken, Task<JsonObject>> get,
        Func<string, JsonObject, CancellationToken, Task<JsonObject>> post)
    {
        this.get = get;
        this.post = post;
    }

    /// <summary>The client built on the staff API's verbs.</summary>
    public static KitchenPauseClient Of(Garvora.Orders.Data.StaffApi api) => new(api.GetAsync, api.PostAsync);

    /// <summary>Last successfully derived state for <paramref name="locationId"/>, or <c>null</c> before any answer.</summary>
    public (PauseState State, DateTimeOffset At)? Last(string locationId)
    {
        lock (_last)
        {
            return _last.TryGetValue(locationId, out var v) ? v : null;
        }
    }

    /// <summary>The current state; failure is classified, never relayed as pause.</summary>
    public async Task<PauseOutcome> ReadAsync(string locationId, DateTimeOffset now, CancellationToken ct = default)
    {
        try
        {
            // The location id is escaped because it goes into the query string.
            return Remember(locationId, KitchenPauseLogic.Parse(
                await get(Path + "?locationId=" + Uri.EscapeDataString(locationId), ct)
                    .ConfigureAwait(false)), now);
        }
        catch (Garvora.Orders.Data.StaffApiException ex)
        {
            // Only staff API failures are classified. Cancellation and other exceptions propagate
            // to the caller.
            return Classify(ex.Status, ex.ErrorCode, ex.Message);
        }
    }

    /// <summary>POST one preset body (<see cref="KitchenPauseLogic.Body"/>); echo back is the new state.</summary>
    public async Task<PauseOutcome> SetAsync(JsonObject body, DateTimeOffset now, CancellationToken ct = default)
    {
        // A body without a locationId is remembered under an empty key.
        var locationId = (string?)body["locationId"] ?? "";
        try
        {
            return Remember(locationId, KitchenPauseLogic.Parse(
                await post(Path, body, ct).ConfigureAwait(false)), now);
        }
        catch (Garvora.Orders.Data.StaffApiException ex)
        {
            return Classify(ex.Status, ex.ErrorCode, ex.Message);
        }
    }

    /// <summary>
    /// Called only after a successful parse, so a failure never overwrites the last known state.
    /// </summary>
    private PauseOutcome.Done Remember(string locationId, PauseState s, DateTimeOffset now)
    {
        lock (_last)
        {
            // Replaces any earlier entry. The timestamp is the caller's now, not server time.
            _last[locationId] = (s, now);
        }
        return new PauseOutcome.Done(s);
    }

    /// <summary>
    /// 5xx or 0 → <see cref="PauseOutcome.Unavailable"/>. Otherwise an error code present →
    /// <see cref="PauseOutcome.Rejected"/> with that code. A 404/405 with no code means the site does not run the pause
    /// endpoint at all, which reads as Unavailable. Any other status is Rejected as <c>forbidden</c> (403) or
    /// <c>http_{status}</c>.
    /// </summary>
    public static PauseOutcome Classify(int status, string? code, string? detail) =>
        status >= 500 || status == 0
            ? new PauseOutcome.Unavailable(detail)
            : !string.IsNullOrEmpty(code)
                ? new PauseOutcome.Rejected(code, status)
                : status is 404 or 405
                    ? new PauseOutcome.Unavailable(detail)
                    : new PauseOutcome.Rejected(status == 403 ? "forbidden" : $"http_{status}", status);
}
