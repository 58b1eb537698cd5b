namespace Garvora.Business.Orders;

using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;

public interface IRefundApi
{
    Task<ApiResponse> SendAsync(RefundRequest r, CancellationToken ct = default);
    /// <summary>
    /// The refund right loads on its own, with no RefundRequest.
    /// </summary>
    Task<RefundRight> LoadRightAsync(CancellationToken ct = default);
}

/// <summary>
/// Covers None and Refunded as well as the two ways to refund.
/// </summary>
public enum RefundKind { None, Online, AtTill, Refunded }

/// <summary>How the amount is formed: the whole check, the marked dishes, or an amount by hand.</summary>
public enum RefundMode { Full, Items, Amount }

public enum RefundFailure
{
    Network, Session, NotAllowed, OverLimit, AtTill, Nothing, NotFound,
    Unavailable, Provider, OutcomeUnknown, InProgress, Reconcile, Server,
}
