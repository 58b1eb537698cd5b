/*
 * Decides, without side effects, how the point-of-sale client reacts to a settings-change frame,
 * to the result of re-reading the settings, and to fallback triggers such as login, reconnect,
 * foreground or a timer. The caller owns the state and the clock and passes immutable records and
 * elapsed milliseconds in. Each method returns an action plus a reason string. A Reread verdict
 * from DecideFrame carries an If-None-Match etag and an expected revision, which RereadState can
 * hold as ExpectRev for DecideReread. The Wire and ParseTrigger methods map the enums to and from
 * lowercase wire strings.
 */
namespace Garvora.Pos.SettingsSync;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// PureDecisions for the pos-settings-sync cycle. No time / async / shared state /
/// mutable record — the runtime reads the monotonic clock and passes immutable values
/// in, so every rule is a pure `(input) -> decision` with no seams.
/// </summary>
public static class PosSettingsSyncRules
{
    // ── Named constants (magic numbers kept out of logic) ──
    public const string FrameType = "pos.settings.changed";
    /// <summary>
    /// A frame whose "file" field differs from this value is ignored.
    /// </summary>
    public const string FileId = "pos-settings";
    /// <summary>delay between a stale read and the second read</summary>
    public const int RetryAfterMs = 500;
    /// <summary>WS-connected fallback min-interval</summary>
    public const long WsConnectedMinMs = 5000;
    /// <summary>foreground dispatch min-interval</summary>
    public const long ForegroundMinMs = 30000;
    /// <summary>new-order fallback min-interval</summary>
    public const long NewOrderMinMs = 60000;

    /// <summary>
    /// Null and "" count alike as absent, so an empty rev or etag can never match the applied one.
    /// </summary>
    private static bool NonEmpty(string? s) => !string.IsNullOrEmpty(s);

    // ── Shared Json.Nodes helpers ─────────────────────────────────────────

    /// <summary>
    /// Non-throwing typed JSON extraction: the string value, or null when the node is
    /// missing / is not a JSON string. Never throws on "{}" or malformed deps.
    /// </summary>
    public static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// The shared `ms(x)` — a finite positive integer number, else null.
    /// </summary>
    public static long? Ms(JsonNode? n)
    {
        // Only JSON numbers pass, so a numeric string such as "500" yields null.
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        double d;
        // Reads the number as double, then as long, then as int, and returns null if none of these
        // reads succeeds.
        if (!v.TryGetValue<double>(out d)) { long l; if (v.TryGetValue<long>(out l)) d = l; else { int i; if (v.TryGetValue<int>(out i)) d = i; else return null; } }
        // Accepts only whole numbers above 0 and below 1e14. For example 5000 gives 5000, while
        // 5000.5, 0, -1 and 1e15 give null.
        return d > 0 && d < 1e14 && d == Math.Floor(d) ? (long)d : null;
    }

    // ── 1. Frame gate ─────────────────────────────────────────────────────
    public static FrameDecision DecideFrame(FrameState state, string type, JsonNode? data)
    {
        // The checks run from cheapest to most specific. The first one that fails decides the
        // ignore reason.
        if (type != FrameType) return new FrameDecision(FrameAction.Ignore, "other-type");
        if (data is not JsonObject obj) return new FrameDecision(FrameAction.Ignore, "malformed");
        if (Str(obj["file"]) != FileId) return new FrameDecision(FrameAction.Ignore, "other-file");
        var loc = Str(obj["locationId"]);
        // A frame without a string locationId never matches and is ignored.
        if (loc is null || loc != state.LocationId) return new FrameDecision(FrameAction.Ignore, "other-location");
        var rev = Str(obj["rev"]);
        var etag = Str(obj["etag"]);
        // Either match is enough. A frame whose rev equals AppliedRev is skipped even if its etag
        // differs.
        if ((NonEmpty(rev) && rev == state.AppliedRev) || (NonEmpty(etag) && etag == state.AppliedEtag))
            return new FrameDecision(FrameAction.Skip, "duplicate");
        // This check runs after the duplicate check, so a duplicate arriving during a reread
        // reports "duplicate" rather than "coalesced".
        if (state.RereadInFlight) return new FrameDecision(FrameAction.Coalesce, "coalesced");
        // IfNoneMatch is the applied etag, for a conditional read, and ExpectRev is the frame's
        // rev. Either one is null when empty.
        return new FrameDecision(FrameAction.Reread, "new-revision",
            NonEmpty(state.AppliedEtag) ? state.AppliedEtag : null,
            NonEmpty(rev) ? rev : null);
    }

    // ── 2. Reread apply gate ──────────────────────────────────────────────
    public static RereadDecision DecideReread(RereadState state, RereadResult result)
    {
        // Attempt 0 and 1 may retry. From Attempt 2 on, no further retry is offered.
        var canRetry = state.Attempt < 2;
        // This is true when a revision is expected and it differs from the one applied, so a 304
        // means the read lagged behind the frame.
        var staleVsExpect = NonEmpty(state.ExpectRev) && state.ExpectRev != state.AppliedRev;
        switch (result.Status)
        {
            case RereadStatus.NotModified:
                return (staleVsExpect && canRetry)
                    ? new RereadDecision(RereadAction.Retry, "stale-read", RetryAfterMs)
                    : new RereadDecision(RereadAction.Noop, "not-modified", null);
            case RereadStatus.Ok:
                var upd = result.UpdatedAt;
                // UpdatedAt is compared as the revision. If it matches AppliedRev, nothing is
                // applied even while a payment is open.
                if (upd == state.AppliedRev) return new RereadDecision(RereadAction.Noop, "same-revision", null);
                // With ExpectRev "r5", UpdatedAt "r4" and Attempt 0, the result is Apply (or
                // Defer) with a 500 ms retry, because the body read is not yet the announced
                // revision.
                int? retry = NonEmpty(state.ExpectRev) && upd != state.ExpectRev && canRetry ? RetryAfterMs : null;
                // While a payment is open the change is deferred, not applied. The retry delay is
                // kept either way.
                return state.PaymentOpen
                    ? new RereadDecision(RereadAction.Defer, "payment-open", retry)
                    : new RereadDecision(RereadAction.Apply, "changed", retry);
            case RereadStatus.NotFound:
            case RereadStatus.Forbidden:
                // A missing or forbidden file leaves the current settings in place.
                return new RereadDecision(RereadAction.Noop, "missing-keep-current", null);
            default:
                // Error and any other status give Noop without a retry.
                return new RereadDecision(RereadAction.Noop, "read-failed", null);
        }
    }

    // ── 3. Fallback gate ──────────────────────────────────────────────────
    public static FallbackDecision DecideFallback(long? msSinceLastCheck, bool active, bool deferredPending, FallbackTrigger trigger)
    {
        // A null elapsed time becomes long.MaxValue, so every interval check below passes.
        var m = msSinceLastCheck ?? long.MaxValue;
        switch (trigger)
        {
            case FallbackTrigger.Login:
                // Login and a location change always force a full load, whatever the elapsed time.
                return new FallbackDecision(FallbackAction.FullLoad, "login");
            case FallbackTrigger.LocationChange:
                return new FallbackDecision(FallbackAction.FullLoad, "location-change");
            case FallbackTrigger.WsConnected:
                // With m = 4000, WsConnected gives None ("just-checked"). With m = 5000 or more it
                // gives Reread.
                return m >= WsConnectedMinMs ? new FallbackDecision(FallbackAction.Reread, "ws-connected") : new FallbackDecision(FallbackAction.None, "just-checked");
            case FallbackTrigger.Foreground:
                return m >= ForegroundMinMs ? new FallbackDecision(FallbackAction.Reread, "foreground") : new FallbackDecision(FallbackAction.None, "just-checked");
            case FallbackTrigger.NewOrder:
                // Force is false here, so this reread may be answered with 304.
                return m >= NewOrderMinMs ? new FallbackDecision(FallbackAction.Reread, "new-order", Force: false) : new FallbackDecision(FallbackAction.None, "just-checked");
            case FallbackTrigger.Timer:
                // The timer ignores the elapsed time and depends only on whether the client is
                // active.
                return active ? new FallbackDecision(FallbackAction.Reread, "timer") : new FallbackDecision(FallbackAction.None, "hidden");
            case FallbackTrigger.PaymentClosed:
                return deferredPending ? new FallbackDecision(FallbackAction.ApplyDeferred, "payment-closed") : new FallbackDecision(FallbackAction.None, "nothing-deferred");
            default:
                // This branch is reached only by enum values outside the declared members.
                return new FallbackDecision(FallbackAction.None, "unknown-trigger");
        }
    }

    /// <summary>Timer cadence (not a rule).</summary>
    public static readonly TimeSpan TimerPeriod = TimeSpan.FromMinutes(5);
    /// <summary>
    /// These cadence values are not consulted by the decision methods in this class.
    /// </summary>
    public static readonly TimeSpan TimerJitter = TimeSpan.FromSeconds(30);

    // ── Wire formatters ───────────────────────────────────────────────────
    public static string Wire(FallbackTrigger t) => t switch
    {
        FallbackTrigger.Login => "login",
        FallbackTrigger.LocationChange => "location-change",
        FallbackTrigger.WsConnected => "ws-connected",
        FallbackTrigger.Foreground => "foreground",
        FallbackTrigger.NewOrder => "new-order",
        FallbackTrigger.Timer => "timer",
        FallbackTrigger.PaymentClosed => "payment-closed",
        _ => "unknown",
    };

    /// <summary>
    /// This is the inverse of Wire(FallbackTrigger). Matching is exact and case-sensitive, and any
    /// other string, including "unknown", gives null.
    /// </summary>
    public static FallbackTrigger? ParseTrigger(string s) => s switch
    {
        "login" => FallbackTrigger.Login,
        "location-change" => FallbackTrigger.LocationChange,
        "ws-connected" => FallbackTrigger.WsConnected,
        "foreground" => FallbackTrigger.Foreground,
        "new-order" => FallbackTrigger.NewOrder,
        "timer" => FallbackTrigger.Timer,
        "payment-closed" => FallbackTrigger.PaymentClosed,
        _ => null,
    };

    /// <summary>
    /// Reread and any unlisted value are written as "reread".
    /// </summary>
    public static string Wire(FrameAction a) => a switch
    {
        FrameAction.Ignore => "ignore",
        FrameAction.Skip => "skip",
        FrameAction.Coalesce => "coalesce",
        _ => "reread",
    };

    /// <summary>
    /// DecideReread never returns NotModified, NotFound or Forbidden. If such a value is passed
    /// here, it is written as "noop".
    /// </summary>
    public static string Wire(RereadAction a) => a switch
    {
        RereadAction.Apply => "apply",
        RereadAction.Defer => "defer",
        RereadAction.Retry => "retry",
        _ => "noop",
    };

    /// <summary>
    /// None and any unlisted value are written as "none".
    /// </summary>
    public static string Wire(FallbackAction a) => a switch
    {
        FallbackAction.Reread => "reread",
        FallbackAction.FullLoad => "full-load",
        FallbackAction.ApplyDeferred => "apply-deferred",
        _ => "none",
    };
}
