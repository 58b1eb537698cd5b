using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>Cadence of live tracking: a 5000ms tick while there is work or changes flow,
/// relaxing to 20000ms after a quiet window of 120000ms; 60000ms cap of the error backoff.
/// Pure functions, client-neutral.</summary>
public static class LivePolling
{
    public const long ActiveMs = 5_000;
    public const long IdleMs = 20_000;
    public const long MaxBackoffMs = 60_000;
    public const long ActiveWindowMs = 120_000;

    /// <summary>The error backoff runs on the ACTIVE base: a failing server — sleep wake,
    /// LAN blip — is retried within 5–10s so the floor is back as soon as possible,
    /// doubling up to the cap.
    /// <paramref name="hasOpenWork"/> asks OrderStatuses.Closed — the one terminal-status
    /// definition.</summary>
    public static long NextDelayMs(long sinceLastChangeMs, int consecutiveErrors, bool hasOpenWork)
    {
        // Doubles from 5 s per error up to 16× (80 s) and is then capped: errors 1..5 → 5, 10, 20,
        // 40, 60 s.
        if (consecutiveErrors > 0) return Math.Min(ActiveMs << Math.Min(consecutiveErrors - 1, 4), MaxBackoffMs);
        // Open work keeps the fast tick no matter how long it has been quiet.
        return !hasOpenWork && sinceLastChangeMs >= ActiveWindowMs ? IdleMs : ActiveMs;
    }

    public static bool HasOpenWork(IEnumerable<OrderSummary> orders) => orders.Any(o =>
        !OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status)
        && (o.WaiterCallActive || o.ItemIds.Any(r => r.S == "ready")));

    /// <summary>The "sync" stamp; null before the first successful read.</summary>
    public static string? SyncAgeLabel(long nowMs, long? syncedAtMs, OrdersText s)
    {
        if (syncedAtMs is not { } synced) return null;
        // Clamped at 0 so a clock behind the sync time never shows a negative age.
        var secs = Math.Max(0, (nowMs - synced) / 1000);
        return secs >= 60 ? s.Format("SyncedMinutesAgo", ("n", secs / 60)) : s.Format("SyncedSecondsAgo", ("n", secs));
    }
}
