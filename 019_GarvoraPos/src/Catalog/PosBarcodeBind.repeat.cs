/*
 * Sends item barcode bind and unbind requests to the admin catalog endpoint through the injected
 * MoneyPost delegate. It turns either the reply or a StaffApiException's status and body into a
 * BarcodeBindOutcome. Both public calls build the same JSON body and differ only in the action
 * string.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>Привязка/отвязка ШК: тело — userId, locationId, itemId, code,
/// action=bind|unbind, operatorTicket.</summary>
public sealed class PosBarcodeBindClient(MoneyPost post)
{
    public const string Path = "/admin/tsd/catalog/item-barcode";

    public Task<BarcodeBindOutcome> BindAsync(
        string ownerId, string locationId, string itemId, string code, string? ticket, CancellationToken ct = default)
        => CallAsync(Body(ownerId, locationId, itemId, code, "bind", ticket), ct);

    public Task<BarcodeBindOutcome> UnbindAsync(
        string ownerId, string locationId, string itemId, string code, string? ticket, CancellationToken ct = default)
        => CallAsync(Body(ownerId, locationId, itemId, code, "unbind", ticket), ct);

    public static JsonObject Body(
        string ownerId, string locationId, string itemId, string code, string action, string? ticket)
    {
        // Only the barcode is trimmed; the ids and the action are sent exactly as given.
        var body = new JsonObject
        {
            ["userId"] = ownerId,
            ["locationId"] = locationId,
            ["itemId"] = itemId,
            ["code"] = code.Trim(),
            ["action"] = action,
        };
        // The operator ticket is added only when it is non-blank; otherwise the key is left out of
        // the body altogether.
        if (!string.IsNullOrWhiteSpace(ticket)) body["operatorTicket"] = ticket;
        return body;
    }

    private async Task<BarcodeBindOutcome> CallAsync(JsonObject body, CancellationToken ct)
    {
        try
        {
            return PosBarcodeBind.ParseDone(await post(Path, body, ct).ConfigureAwait(false));
        }
        catch (StaffApiException e)
        {
            // An API refusal becomes an outcome rather than an exception. Any other exception,
            // cancellation included, still reaches the caller.
            return PosBarcodeBind.RefusalOf(e.Status, e.Body);
        }
    }
}
