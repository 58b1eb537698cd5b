using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The kitchen print I/O of one order: the claim is the order's <c>kitchenPrintOp</c> signal, the read-back is
/// the <c>kitchenPrints</c> of the order's canon, and the ticket goes to the station's printer through the
/// hardware relay's <c>print</c> command.
/// </summary>
public sealed class SignalKitchenPrintIo(
    OrderActionsRepository actions,
    OrdersRepository orders,
    IHardwareCommands relay,
    string domainFolder,
    string orderId,
    string locationId,
    TimeSpan? relayTimeout = null) : IKitchenPrintIo
{
    public async Task<bool> SubmitAsync(KitchenPrintClaimOp op, CancellationToken ct = default) =>
        (await actions.UpdateOrderFieldsAsync(domainFolder, orderId,
            new JsonObject { ["kitchenPrintOp"] = op.ToJson() }, ct).ConfigureAwait(false)).Success;

    public Task DelayAsync(int delayMs, CancellationToken ct = default) => Task.Delay(delayMs, ct);

    /// <summary>An order read back without prints gives an empty map, so the claim reads as undecided.</summary>
    public async Task<JsonNode?> ReadBackAsync(CancellationToken ct = default) =>
        (await orders.FetchOrderCanonAsync(domainFolder, orderId, ct).ConfigureAwait(false))["kitchenPrints"]?.DeepClone()
        ?? new JsonObject();

    public async Task<string> PrintAsync(KitchenDocument doc, string opId, KitchenPrintTarget target, CancellationToken ct = default)
    {
        var payload = new JsonObject { ["document"] = doc.ToJson(), ["opId"] = opId, ["role"] = target.Role };
        if (target.DeviceId is not null) payload["deviceId"] = target.DeviceId;
        var reply = await relay.SendAsync(locationId, "print", payload, relayTimeout ?? TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        // Only an explicit ok false is a refusal, as for the precheck's relay reply.
        return reply?["queued"] is JsonValue q && q.TryGetValue<bool>(out var queued) && queued ? "queued"
            : reply?["ok"] is JsonValue o && o.TryGetValue<bool>(out var ok) && !ok ? "failed" : "printed";
    }
}
