namespace Garvora.Pos.Offline;

/// <summary>A not-yet-synced operation. The variant says which signed operation the upload must
/// produce.</summary>
public abstract record PendingOp(PendingOrder Order)
{
    /// <summary>Creates a retained order.</summary>
    public sealed record Create(PendingOrder Order) : PendingOp(Order);

    /// <summary>Records payment for a known cloud order.</summary>
    public sealed record Payment(PendingOrder Order, string PaymentJson) : PendingOp(Order);
}
