namespace Garvora.Pos.Offline;

/// <summary>
/// The two bundle facts renewal acts on, passed in rather than read off the
/// store so this stays a pure function of them (BundleRenewal.kt).
/// </summary>
public sealed record BundleFacts(
    bool Provisioned,
    bool DeviceRevoked,
    bool KeyLost,
    // The bundle we hold; 0 = none.
    long BundleVersion,
    long ExpSec,
    long SyncUntilSec,
    // Fallback lease period when the bundle itself does not give one.
    long AutonomyDays);

// ---------------------------------------------------------------------------
// State + decision.
// ---------------------------------------------------------------------------

public sealed record RenewDecision(bool Run, long NextAtMs, string Reason);

/// <summary>
/// Volatile (BundleRenewal.kt). Deliberately NOT persisted: losing it on restart
/// just means one extra ping, and persisting a failure count implies measurement
/// precision we do not have on a device that can sleep for days.
///
/// The countdown is what survives restarts — it derives from the bundle, so a
/// weekly restart can no longer silently reset it (that was the bug).
/// </summary>
public sealed record RenewState(
    long LastOkMs = 0,
    long LastAttemptMs = 0,
    int Failures = 0,
    string? LastError = null,
    // Set once per outage so the cashier sees a concrete cause.
    bool WaitingForSession = false);

/// <summary>
/// App-layer bundle renewal: keep the device's lease alive while it is online
/// (BundleRenewal.kt).
///
/// <para>Counts OFF the bundle. The one thing that ever extends a device's reach
/// is the server re-signing a fresh bundle (<see cref="PeriodMs"/>), reached through
/// the one shared <c>POST /api/device/onboard</c> call. Before this existed,
/// nothing but the rare full sync ever called it, so a lease counted from
/// sync_until_utc ran out together with the trust window — and every restart
/// pulled the next attempt forward a day.</para>
///
/// <para>A dead network costs nothing: a failed ping simply renews later.
/// Renewal moves nothing online uses, so nothing stops because of it.</para>
/// </summary>
public static class BundleRenewal
{
    public const long DayMs = 86_400_000L;

    public const long RenewEveryMs = 1 * DayMs;
    public const long ExpiringAheadMs = 3 * DayMs;

    /// <summary>
    /// 15 minutes; the backoff doubles from here per consecutive failure.
    /// </summary>
    public const long BackoffBaseMs = 900_000L;
    /// <summary>
    /// 6 hours normally; the 1-hour cap applies when the bundle is expiring, so retries stay
    /// frequent near the end.
    /// </summary>
    public const long BackoffCapMs = 6 * 3_600_000L;
    public const long BackoffCapExpiringMs = 1 * 3_600_000L;

    public const long IdleRecheckMs = 5 * 60_000L;

    /// <summary>
    /// The bundle's own offline period in ms: sync_until - exp, falling back to
    /// AutonomyDays; 0 when neither is known. Derived, not hard-coded — the
    /// bundle is the source of truth.
    /// </summary>
    public static long PeriodMs(BundleFacts f)
    {
        // Both bounds must be known and ordered; otherwise the period comes from AutonomyDays.
        if (f.SyncUntilSec > f.ExpSec && f.ExpSec > 0)
            return (f.SyncUntilSec - f.ExpSec) * 1000L;
        return f.AutonomyDays <= 0 ? 0 : f.AutonomyDays * DayMs;
    }

    /// <summary>
    /// When the server signed this bundle, in ms: exp minus the bundle's
    /// period, or null when either is unknown.
    /// </summary>
    public static long? IssuedAtMs(BundleFacts f)
    {
        var period = PeriodMs(f);
        // A non-positive period or a missing exp yields null, which Decide treats as anchor 0.
        return period > 0 && f.ExpSec > 0 ? f.ExpSec * 1000L - period : null;
    }

    /// <summary>
    /// Whole days until the bundle ends (floor), or null when there is no bundle.
    /// </summary>
    public static long? DaysLeft(BundleFacts f, long nowMs)
    {
        if (!f.Provisioned || f.BundleVersion <= 0 || f.ExpSec <= 0) return null;
        var msLeft = f.ExpSec * 1000L - nowMs;
        // An already-ended bundle reports 0, not a negative count; 36 hours left reports 1.
        return msLeft <= 0 ? 0 : msLeft / DayMs;
    }

    public static RenewDecision Decide(BundleFacts f, long nowMs, bool online, bool sessionLive, RenewState s)
    {
        // Revocation or key loss stops renewal the same way as being unprovisioned; all report
        // "not_provisioned".
        if (!f.Provisioned || f.DeviceRevoked || f.KeyLost)
            return new RenewDecision(false, nowMs + IdleRecheckMs, "not_provisioned");

        if (!online)
            // Radio/link check only, no server round-trip — polling this fast
            // costs nothing and comes back the moment a link is seen.
            return new RenewDecision(false, nowMs + IdleRecheckMs, "offline");

        if (!sessionLive)
            return new RenewDecision(false, nowMs + IdleRecheckMs, "no_session");

        var deadlineMs = f.ExpSec * 1000L;
        // No bundle held (version 0) counts as expiring, so the first ping is not delayed by the
        // daily rhythm.
        var expiring = f.BundleVersion <= 0 || deadlineMs - nowMs < ExpiringAheadMs;

        // Back off a failure burst so it does not pin the link.
        if (s.Failures > 0 && s.LastAttemptMs > 0)
        {
            var cap = expiring ? BackoffCapExpiringMs : BackoffCapMs;
            // Example: 3 failures give 900 000 << 2 = 3.6 M ms (1 h); the shift is capped at 20 so
            // a long failure run cannot overflow the long.
            var backoff = Math.Min(BackoffBaseMs << Math.Min(s.Failures - 1, 20), cap);
            var retryAt = s.LastAttemptMs + backoff;
            if (nowMs < retryAt)
                return new RenewDecision(false, retryAt, "backoff");
        }

        // A ping near the end is the last chance to be re-issued online before
        // the countdown runs out entirely.
        if (expiring) return new RenewDecision(true, nowMs, "expiring");

        // Measured from when the bundle was SIGNED, not from the first successful
        // ping attempt. Anchoring on last_ok instead (the old logic) shifted the
        // whole rhythm by however long the device sat on the unsynced install
        // screen: a first ping at, say, 09:07:49 followed every renewal 7m49s
        // late, forever. Parented to the signing moment the renewal lands at
        // iat + k*period, so a device provisioned and restarted over many days
        // renews at ONE constant clock time, every time.
        // last_ok stays the floor: a bundle already being served does not get
        // re-pinged just because iat looks old (that is what clock skew against a
        // device with a bad RTC would produce, and it would become a storm).
        var issuedMs = IssuedAtMs(f) ?? 0L;
        // Whichever is later wins, so a recent successful ping still defers the next attempt by a
        // full day.
        var anchorMs = Math.Max(issuedMs, s.LastOkMs);
        // With neither a signing time nor a past success there is nothing to count from, so renew
        // now.
        if (anchorMs <= 0) return new RenewDecision(true, nowMs, "due");

        var dueAt = anchorMs + RenewEveryMs;
        if (nowMs < dueAt) return new RenewDecision(false, dueAt, "fresh");
        return new RenewDecision(true, nowMs, "due");
    }

    /// <summary>
    /// Any outcome other than Installed, Unchanged or NoSession counts as a failure and grows the
    /// backoff.
    /// </summary>
    public static RenewState After(RenewState s, RenewOutcome outcome, long nowMs, string? error = null) => outcome switch
    {
        RenewOutcome.Installed or RenewOutcome.Unchanged => new RenewState(LastOkMs: nowMs, LastAttemptMs: nowMs, Failures: 0, LastError: null, WaitingForSession: false),

        // Not a failure (BundleRenewal.kt): do not touch LastOkMs either -- the
        // device still holds its CURRENT, unexpired bundle, so restarting the
        // countdown from here would be the same refresh bug as before.
        // Failures == 0 also skips the backoff in Decide, so the moment a session
        // signs in this runs again instead of waiting out a retry delay.
        RenewOutcome.NoSession => s with { LastAttemptMs = nowMs, WaitingForSession = true, LastError = null },

        _ => s with { LastAttemptMs = nowMs, Failures = s.Failures + 1, LastError = error, WaitingForSession = false },
    };
}
