namespace Garvora.Pos.Taking;

/// <summary>
/// (ORDERS_TAKING) Absetz-Ziel = table | order — One/MoveRef-Muster:
/// eine closed union.
/// </summary>
public abstract record MoveTarget
{
    /// <summary>
    /// The private constructor keeps every subtype nested here, so a switch over Order and Table
    /// covers all targets.
    /// </summary>
    private MoveTarget() { }

    public sealed record Order(string OrderId, string Label) : MoveTarget;
    public sealed record Table(string Id, string Name) : MoveTarget;
}

/// <summary>How much of the line a collation step moves.</summary>
public sealed record MoveRef(string LineId, double Qty);
