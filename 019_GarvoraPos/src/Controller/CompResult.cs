using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.GiftCardLoad;

namespace Garvora.Pos.Controller;

/// <summary>
/// The outcome of an attempted comp — and the dialog's whole contract with the engine, narrowed
/// to what the operator sees. The comp dialog does not touch the bill: it returns the outcome
/// and the caller applies it.
/// </summary>
public sealed record CompResult(
    CompOutcome Outcome, // the verdict — carried on every path
    string? Detail = null, // the reason a line could not be comped
    StaffMealBlock Block = StaffMealBlock.None // why a no-PIN meal was refused, when it was
)
{
    /// <summary>
    /// Whether the comp went through — applied, or queued to apply.
    /// </summary>
    public bool Ok => Outcome is CompOutcome.Done or CompOutcome.Queued;
}

/// <summary>
/// The outcome of the gift-card LOAD fork. <see cref="Card"/> arrives first: the chip is to hand.
/// <see cref="Sale"/> is the standalone provider movement run right after the card resolves;
/// leaving it null means the operator cancelled the money step.
/// </summary>
public sealed record GiftCardLoadResult(
    GiftCardLoadDone Card, // the resolved prepaid chip, badged into the order
    StandaloneSaleResult? Sale // the prepaid-sale movement, once taken
);
