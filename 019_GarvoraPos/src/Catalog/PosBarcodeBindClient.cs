/*
 * Sends barcode bind and unbind requests for a catalog item and turns the reply into a
 * BarcodeBindOutcome. Each public call first checks the current write gate, and a refusal there
 * returns Failed without sending anything. Otherwise Body builds the JSON and CallAsync posts it
 * through the injected MoneyPost delegate. A normal reply goes to PosBarcodeBind.ParseDone and a
 * StaffApiException goes to PosBarcodeBind.RefusalOf.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Data;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.Catalog;

/// <summary>
/// POST /admin/tsd/catalog/item-barcode — bind/unbind। सर्वर का इनकार — PosBarcodeBind.RefusalOf।
/// </summary>
public sealed class PosBarcodeBindClient
{
    private MoneyPost _post;

    public const string Path = "/admin/tsd/catalog/item-barcode";

    public PosBarcodeBindClient(MoneyPost post) => _post = post;

    public Task<BarcodeBindOutcome> BindAsync(string ownerId, string locationId, string itemId,
        string code, string ticket, CancellationToken ct = default) =>
        PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, nameof(BindAsync))
            ? Frozen
            : CallAsync(Body(ownerId, locationId, itemId, code, "bind", ticket), ct);

    public Task<BarcodeBindOutcome> UnbindAsync(string ownerId, string locationId, string itemId,
        string code, string ticket, CancellationToken ct = default) =>
        PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, nameof(UnbindAsync))
            ? Frozen
            : CallAsync(Body(ownerId, locationId, itemId, code, "unbind", ticket), ct);

    /// <summary>
    /// A completed task holding a Failed outcome, built fresh on each read.
    /// </summary>
    private static Task<BarcodeBindOutcome> Frozen => Task.FromResult<BarcodeBindOutcome>(new BarcodeBindOutcome.Failed());

    public static JsonObject Body(string ownerId, string locationId, string itemId,
        string code, string action, string ticket)
    {
        var body = new JsonObject
        {
            ["userId"] = ownerId,
            ["locationId"] = locationId,
            ["itemId"] = itemId,
            ["code"] = code.Trim(),
            ["action"] = action,
        };
        // A blank or whitespace-only ticket leaves operatorTicket out of the body.
        if (!string.IsNullOrWhiteSpace(ticket))
        {
            body["operatorTicket"] = ticket;
        }
        return body;
    }

    private async Task<BarcodeBindOutcome> CallAsync(JsonObject body, CancellationToken ct)
    {
        try
        {
            var node = await _post(Path, body, ct).ConfigureAwait(false);
            return PosBarcodeBind.ParseDone(node);
        }
        catch (StaffApiException refused)
        {
            // Exceptions of any other type propagate to the caller.
            return PosBarcodeBind.RefusalOf(refused.Status, refused.Body);
        }
    }
}
