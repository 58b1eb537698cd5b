namespace Garvora.Orders.Kiosk;

/// <summary>
///     Sum type for the product-availability write + cache-signal
///     outcomes, deliberately mirroring the terminal states of
///     <c>IikoDirectWriteResult</c> / <c>KioskStopListWriteResult</c> so the
///     VM maps both onto the matrix's <c>Pending.Failure</c> with one set
///     of messages (no ad-hoc strings).
/// </summary>
public abstract record KioskAvailabilityWriteResult
{
    /// <summary>
    /// Private constructor closes the hierarchy: only the nested records below can derive, so they
    /// are the complete set of outcomes.
    /// </summary>
    private KioskAvailabilityWriteResult()
    {
    }

    /// <summary>Terminal IIKO success — cache-signalled.</summary>
    public sealed record Accepted(string SignalPath) : KioskAvailabilityWriteResult;

    public sealed record Forbidden : KioskAvailabilityWriteResult
    {
        /// <summary>
        /// Shared instance for this field-less case; records compare by value, so a freshly
        /// constructed Forbidden still equals it.
        /// </summary>
        public static readonly Forbidden Instance = new();
        public Forbidden() { }
    }

    public sealed record Offline : KioskAvailabilityWriteResult
    {
        public static readonly Offline Instance = new();
        public Offline() { }
    }

    public sealed record Unsupported : KioskAvailabilityWriteResult
    {
        public static readonly Unsupported Instance = new();
        public Unsupported() { }
    }

    public sealed record Failed(string Message) : KioskAvailabilityWriteResult;
}
