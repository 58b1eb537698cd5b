namespace Garvora.Pos.SettingsSync;

// Immutable inputs/outputs of the pos-settings-sync PureDecisions: records + action enums
// (wire strings via the explicit formatters in PosSettingsSyncRules).

public enum FrameAction { Ignore, Reread, Skip, Coalesce }
/// <summary>
/// DecideReread never returns NotModified, NotFound or Forbidden, and Wire writes each of them as
/// "noop".
/// </summary>
public enum RereadAction { Apply, Defer, NotModified, NotFound, Forbidden, Retry, Noop }
/// <summary>
/// Error stands for any failed read. DecideReread treats it, and any status not listed here, as a
/// no-op with no retry.
/// </summary>
public enum RereadStatus { Ok, NotModified, NotFound, Forbidden, Error }
/// <summary>
/// Each trigger round-trips through Wire and ParseTrigger as a lowercase hyphenated string.
/// </summary>
public enum FallbackTrigger { Login, LocationChange, WsConnected, Foreground, NewOrder, Timer, PaymentClosed }
public enum FallbackAction { Reread, FullLoad, ApplyDeferred, None }

/// <summary>PureDecision state for the frame gate.</summary>
public sealed record FrameState(string LocationId, string? AppliedRev, string? AppliedEtag, bool RereadInFlight);

/// <summary>Verdict of `pos-settings.changed` frame handling.</summary>
public sealed record FrameDecision(FrameAction Action, string Reason, string? IfNoneMatch = null, string? ExpectRev = null);

/// <summary>PureDecision state for the reread apply gate (the live "current").</summary>
public sealed record RereadState(string? AppliedRev, string? AppliedEtag, bool PaymentOpen, string? ExpectRev, int Attempt);

/// <summary>Runtime-supplied result of a conditional GET.</summary>
public sealed record RereadResult(RereadStatus Status, string? ETag = null, string? UpdatedAt = null);

/// <summary>Verdict of reread handling.</summary>
public sealed record RereadDecision(RereadAction Action, string Reason, int? RetryAfterMs);

/// <summary>Verdict of the fallback gate; <see cref="Force"/> is false for a reread that may be
/// answered 304 (the new-order hint).</summary>
public sealed record FallbackDecision(FallbackAction Action, string Reason, bool Force = true);
