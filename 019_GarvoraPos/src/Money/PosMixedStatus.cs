namespace Garvora.Pos.Money;

/// <summary>State of a mixed payment against the bill total.</summary>
public abstract record PosMixedStatus
{
    /// <summary>The parts cover the total exactly.</summary>
    public sealed record Balanced : PosMixedStatus
    {
    }

    /// <summary>The parts fall short by <see cref="Amount"/>.</summary>
    public sealed record Remaining(double Amount) : PosMixedStatus;

    /// <summary>The parts exceed the total by <see cref="Amount"/>.</summary>
    public sealed record Over(double Amount) : PosMixedStatus;
}
