/*
 * Closed plan type: capture an amount from a hold, release it, mark an amount exceeding it, or do
 * nothing.
 */
namespace Garvora.Pos.Hotel;

public abstract record HoldSettlePlan {
    /// <summary>
    /// Private constructor allows only the nested cases to derive.
    /// </summary>
    private HoldSettlePlan() { }

    public sealed record Capture(PosFolioHold Hold, long AmountMinor) : HoldSettlePlan;
    public sealed record Release(PosFolioHold Hold) : HoldSettlePlan;
    public sealed record Exceeds(PosFolioHold Hold, long AmountMinor) : HoldSettlePlan;
    public sealed record None : HoldSettlePlan {
        public static None Instance { get; } = new();
    }
}
