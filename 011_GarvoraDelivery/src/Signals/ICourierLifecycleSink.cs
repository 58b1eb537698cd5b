/*
 * Accepts a courier lifecycle command for one order and returns the signal result asynchronously.
 */
namespace Garvora.Delivery.Signals;

using Garvora.Core.Models;
using Garvora.Delivery.Lifecycle;

public interface ICourierLifecycleSink
{
    Task<SignalResult> SubmitAsync(string domainFolder, string orderId, CourierLifecycle.Command cmd, string? locationId, CancellationToken ct = default);
}
