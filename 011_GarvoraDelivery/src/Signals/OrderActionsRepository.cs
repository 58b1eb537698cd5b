using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Signal;
using Garvora.Core.Models;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Signals;

/// <summary>
/// The delivery writes, shared by every client that delivers: one repository composing the atomic
/// order.update command. Injectable sinks so it touches neither file I/O nor the network in tests.
/// </summary>
public sealed class OrderActionsRepository
{
    private readonly ISignalCommandSink _sink;
    private readonly ICourierLifecycleSink? _lifecycle;
    private readonly Func<string, string?>? _locationOf;
    private readonly TimeProvider _time;

    public OrderActionsRepository(
        ISignalCommandSink sink,
        ICourierLifecycleSink? lifecycle = null,
        Func<string, string?>? locationOf = null,
        TimeProvider? time = null)
    {
        _sink = sink;
        _lifecycle = lifecycle;
        _locationOf = locationOf;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// All timestamps come from the injected TimeProvider, so tests can pin the clock.
    /// </summary>
    private string NowIso() => DeliveryFormat.IsoMillis(_time.GetUtcNow());

    private string? LocationOf(string domainFolder)
    {
        if (_locationOf is null)
        {
            return null;
        }

        // A throwing location lookup degrades to no location instead of failing the write.
        try
        {
            return _locationOf(domainFolder);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Generic atomic order update.</summary>
    public Task<SignalResult> WriteUpdateAsync(
        string domainFolder, string orderId, JsonObject payload, CancellationToken ct = default) =>
        _sink.SubmitAsync(new SignalCommand(
            new SignalTarget.Order(
                domainFolder.ToUpperInvariant(), orderId.ToUpperInvariant(), "update"),
            "order.update", payload, null, LocationOf(domainFolder)), ct);

    /// <summary>The courier takes the order.</summary>
    public Task<SignalResult> TakeOrderAsync(
        string domainFolder, string orderId, string sub, string name, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, CourierSignals.Take(sub, name, NowIso()), ct);

    /// <summary>
    /// "Mark picked up": stamps pickedUpAt through the same update command - no new kind, no new status.
    /// </summary>
    public Task<SignalResult> MarkPickedUpAsync(
        string domainFolder, string orderId, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, CourierSignals.PickedUp(NowIso()), ct);

    /// <summary>
    /// Delivered with optional proof and, when a payment method is given, the order marked paid in
    /// the same update.
    /// </summary>
    public Task<SignalResult> MarkDeliveredAsync(
        string domainFolder, string orderId, ProofOfDelivery? proof,
        string? collectedPaymentMethod = null, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId,
            CourierSignals.Delivered(proof, collectedPaymentMethod, NowIso()), ct);

    /// <summary>Give the order back to the pool with no driver on record.</summary>
    public Task<SignalResult> ReturnOrderAsync(
        string domainFolder, string orderId, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, CourierSignals.GiveBack(), ct);

    /// <summary>
    /// Only payment fields are written; the status is left unchanged.
    /// </summary>
    public Task<SignalResult> MarkPaidCodAsync(
        string domainFolder, string orderId, string method, CancellationToken ct = default) =>
        WriteUpdateAsync(domainFolder, orderId, CourierSignals.PaidCod(method, NowIso()), ct);

    /// <summary>
    /// A courier lifecycle transition. When a lifecycle sink (e.g. <see cref="JournaledLifecycleSink"/>) is
    /// injected the transition goes through it; without one the payload is submitted as a plain order update.
    /// </summary>
    public Task<SignalResult> LifecycleCommandAsync(
        string domainFolder, string orderId, CourierLifecycle.Command cmd, CancellationToken ct = default)
    {
        var payload = CourierSignals.Lifecycle(cmd);
        // Only the lifecycle path hands the sink the raw command; the fallback sends just the
        // built payload as a plain update.
        return _lifecycle is null
            ? WriteUpdateAsync(domainFolder, orderId, payload, ct)
            : _lifecycle.SubmitAsync(domainFolder, orderId, cmd, LocationOf(domainFolder), ct);
    }
}
