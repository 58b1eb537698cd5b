namespace Garvora.Sync;

/// <summary>The sync posture: the backoff curve, who owns network transport, and the
/// per-operation check cadence.</summary>
public sealed record SyncPolicy
{
    /// <summary>The route-prefix list the default policy considers delegated; kept
    /// by name so a drift guard can assert the literal set without duplicating it.</summary>
    public static IReadOnlySet<string> DefaultDelegatedRoutes { get; } =
        new HashSet<string> { "order-signal:" };

    /// <summary>The equal-jitter exponential backoff curve applied between retries.</summary>
    public Backoff Backoff { get; init; } = new();

    /// <summary>When <c>true</c> every financial-domain command is delegated.</summary>
    public bool DelegatedTransport { get; init; } = false;

    /// <summary>Route prefixes whose commands are delegated (used when <see cref="DelegatedTransport"/>
    /// is <c>false</c>).</summary>
    public IReadOnlySet<string> DelegatedRoutes { get; init; } = DefaultDelegatedRoutes;

    /// <summary>Milliseconds until an operation's first receipt check; <c>0</c> checks
    /// immediately, which suits an explicitly-submitted immediate command.</summary>
    public long DefaultCheckAfterMs { get; init; } = 5_000;

    /// <summary>Whether <paramref name="route"/> is owned by a delegated transport.</summary>
    public bool Delegates(string route) =>
        DelegatedTransport
        || DelegatedRoutes.Any(p => route.StartsWith(p, StringComparison.Ordinal));
}
