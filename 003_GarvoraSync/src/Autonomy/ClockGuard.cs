namespace Garvora.Sync.Autonomy;

/// <summary>06b §6.2 fixed constants: a base term plus an elapsed-rate
/// term.</summary>
public static class ClockParams
{
    /// <summary>
    /// Base tolerance for clock skew is two minutes.
    /// </summary>
    public const long Skew0Ms = 120_000L;
    /// <summary>
    /// A forward jump beyond ten minutes, plus the drift term, is treated as a jump.
    /// </summary>
    public const long Jump0Ms = 600_000L;
    /// <summary>
    /// The drift term adds 1 ms per 10 s elapsed: after one day (86,400,000 ms), Tol is 120,000 +
    /// 8,640 = 128,640 ms.
    /// </summary>
    public const long RhoDivisor = 10_000L;

    /// <summary>tol(elapsed): skew0 + max(0, elapsed)/10000 ms.</summary>
    public static long Tol(long elMs) => Skew0Ms + Math.Max(0L, elMs) / RhoDivisor;

    /// <summary>jump(elapsed): jump0 + max(0, elapsed)/10000 ms.</summary>
    public static long Jump(long elMs) => Jump0Ms + Math.Max(0L, elMs) / RhoDivisor;
}

/// <summary>06b §6.3/§7 verdict statuses (wire words).</summary>
public static class ClockStatuses
{
    /// <summary>
    /// These strings go on the wire, so changing them changes the message format.
    /// </summary>
    public const string Ok = "ok";
    public const string OkUnanchored = "ok_unanchored";
    public const string Rollback = "clock_rollback";
    public const string JumpForward = "clock_jump_forward";
    public const string Conflict = "clock_conflict";

    /// <summary>Should-blocks set: automatic daily intents are disabled
    /// for these two statuses.</summary>
    public static bool BlocksIntents(string status)
        => status is Rollback or JumpForward;

    /// <summary>06b §7 lock status -> clockUncertain message field
    /// (blocking statuses only).</summary>
    public static string Uncertain(string status)
        => BlocksIntents(status) ? status : "";
}

/// <summary>06b §6.1 Anchor: watch time at a reference instant,
/// tied to a boot_id.</summary>
public sealed record ClockAnchor(long RefMs, long MonoMs, string BootId,
    string Source, long OffsetMs = 0);

/// <summary>06b §7 observation (wallMs, monoMs, bootId).</summary>
public sealed record ClockObs(long WallMs, long MonoMs, string BootId);

/// <summary>06b §9 ClockGuard persisted record: monotonic high-water mark
/// plus optional anchor.</summary>
public sealed record ClockGuardState(long HwmMs, ClockAnchor? Anchor = null);

/// <summary>06b §6.3 verdict data; IntentsAllowed is true unless status
/// is one of the blocking two.</summary>
public sealed record ClockVerdict(string Status, long HwmMs, long TrustedNowMs,
    long StampMs, bool Anchored)
{
    /// <summary>
    /// Conflict and unanchored results still allow intents; only rollback and forward jump block
    /// them.
    /// </summary>
    public bool IntentsAllowed => !ClockStatuses.BlocksIntents(Status);
}
