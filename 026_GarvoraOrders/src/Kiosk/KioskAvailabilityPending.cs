namespace Garvora.Orders.Kiosk;

/// <summary>
///     Per-row optimistic-future state for the product-availability
///     mutations. One map, one lifecycle, N failure modes.
///     <c>AtMs</c> is the row's own clock; a local failure
///     (<c>Failure</c> non-null) records why the write did not take.
/// </summary>
/// <param name="Phase">
///     The render layer's per-row aspect: <c>Confirming</c> = the write
///     was <c>Accepted</c> and the optimistic future holds until the
///     backend carries the written value; <c>Failed</c> = the write
///     failed and never took.
/// </param>
public sealed record KioskAvailabilityPending(
    string ItemId,
    bool WantUnavailable,
    long AtMs,
    KioskAvailabilityRowPhase Phase,
    KioskAvailabilityWriteResult? Failure = null);
