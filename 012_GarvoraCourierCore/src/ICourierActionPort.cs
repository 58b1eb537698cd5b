/*
 * Sends per-order courier signals, where every method addresses an order by domain and order id,
 * returns a SignalResult and accepts an optional cancellation token.
 */
using Garvora.Core.Models;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

public interface ICourierActionPort
{
    /// <summary>
    /// Take is the only call that also carries the courier's sub and name.
    /// </summary>
    Task<SignalResult> TakeAsync(string domain, string orderId, string sub, string name, CancellationToken ct = default);

    Task<SignalResult> PickedUpAsync(string domain, string orderId, CancellationToken ct = default);

    Task<SignalResult> ReturnAsync(string domain, string orderId, CancellationToken ct = default);

    Task<SignalResult> PaidCodAsync(string domain, string orderId, string method, CancellationToken ct = default);

    /// <summary>
    /// Delivery carries a ProofOfDelivery and the collected payment method, apart from
    /// PaidCodAsync's method.
    /// </summary>
    Task<SignalResult> DeliveredAsync(string domain, string orderId, ProofOfDelivery proof,
        string collectedPaymentMethod, CancellationToken ct = default);

    /// <summary>
    /// Accepts any CourierLifecycle.Command through one method.
    /// </summary>
    Task<SignalResult> LifecycleAsync(string domain, string orderId, CourierLifecycle.Command cmd, CancellationToken ct = default);
}
