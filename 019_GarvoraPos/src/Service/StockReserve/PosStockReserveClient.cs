using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Service.StockReserve;

/// <summary>
/// POS-facing stock-reservation transport. It POSTs <c>/admin/inventory/pos-reserve</c> (and the read-only
/// <c>/admin/inventory/stock-matrix</c>) through its own injected operation and maps the reply.
/// </summary>
public sealed class PosStockReserveClient
{
    public const string ReserveRoute = "/admin/inventory/pos-reserve";
    public const string StockMatrixRoute = "/admin/inventory/stock-matrix";
    private readonly System.Func<string, JsonObject, CancellationToken, Task<JsonObject>> post;

    public PosStockReserveClient(System.Func<string, JsonObject, CancellationToken, Task<JsonObject>> post)
        => this.post = post;

    private async Task<JsonObject> PostAsync(string route, JsonObject body, CancellationToken ct)
    {
        // Only 404 and 501 become PosReserveUnavailableException; every other StaffApiException
        // status propagates unchanged.
        try { return await post(route, body, ct).ConfigureAwait(false); }
        catch (Garvora.Orders.Data.StaffApiException ex) when (ex.Status is 404 or 501)
        { throw new PosReserveUnavailableException(ex.Status); }
    }

    /// <summary>Reserve body: <c>{userId, action:reserve, locationId, reservationId, atLocationId, item, customer, until}</c>.</summary>
    public static JsonObject ReserveBody(PosReserveInput i)
    {
        var item = new JsonObject { ["itemId"] = i.ItemId };
        // variantId is left out of the item when it is null or empty.
        if (!string.IsNullOrEmpty(i.VariantId)) item["variantId"] = i.VariantId;
        item["name"] = i.Name;
        item["quantity"] = i.Quantity;
        // The customer name is required, because Trim throws on null. The phone is sent trimmed,
        // and only when it has non-whitespace text.
        var customer = new JsonObject { ["name"] = i.CustomerName.Trim() };
        if (!string.IsNullOrWhiteSpace(i.CustomerPhone)) customer["phone"] = i.CustomerPhone.Trim();
        var body = new JsonObject
        {
            ["userId"] = i.OwnerId, ["action"] = "reserve",
            ["locationId"] = i.LocationId, ["reservationId"] = i.ReservationId,
            ["atLocationId"] = i.AtLocationId,
            ["item"] = item, ["customer"] = customer, ["until"] = i.Until,
        };
        if (!string.IsNullOrWhiteSpace(i.Note)) body["note"] = i.Note.Trim();
        if (i.Transfer) body["transfer"] = true;
        if (!string.IsNullOrWhiteSpace(i.OperatorName)) body["operatorName"] = i.OperatorName;
        return body;
    }

    /// <summary>Reserve one checkout line.</summary>
    public async Task<PosReserveResult> ReserveAsync(PosReserveInput input, CancellationToken ct = default)
    {
        var res = await PostAsync(ReserveRoute, ReserveBody(input), ct).ConfigureAwait(false);
        var available = PosStockReserve.Num(res["available"]);
        // Reserved is true only when the reply carries a boolean true. A missing, non-boolean or
        // false value all read as not reserved.
        var reserved = res["reserved"] is JsonValue rv && rv.TryGetValue<bool>(out var rb) && rb;
        // Tracked defaults to true. Only an explicit boolean false makes the line untracked, so a
        // reply without the field counts as tracked.
        var tracked = res["tracked"] is not JsonValue tv || !tv.TryGetValue<bool>(out var tb) || tb;
        return new PosReserveResult(reserved, tracked, available,
            res["reservation"] is JsonObject o ? PosStockReserve.ParseReservation(o) : null);
    }

    /// <summary>List reservations for a location, optionally for one product.</summary>
    public async Task<IReadOnlyList<PosReservation>> ListAsync(string ownerId, string locationId,
        string? productId = null, CancellationToken ct = default)
    {
        var body = new JsonObject { ["userId"] = ownerId, ["locationId"] = locationId, ["action"] = "list" };
        if (!string.IsNullOrEmpty(productId)) body["productId"] = productId;
        var res = await PostAsync(ReserveRoute, body, ct).ConfigureAwait(false);
        return PosStockReserve.ParseList(res);
    }

    /// <summary>Release / fulfil / sent one reservation.</summary>
    public Task<JsonObject> ActionAsync(string ownerId, string locationId, string reservationId,
        string? atLocationId, string action, CancellationToken ct = default)
    {
        // Any action other than these three throws before a request is built or sent.
        if (action is not ("release" or "fulfil" or "sent"))
            throw new System.ArgumentOutOfRangeException(nameof(action), action, null);
        var body = new JsonObject
        {
            ["userId"] = ownerId, ["locationId"] = locationId, ["action"] = action,
            ["reservationId"] = reservationId, ["atLocationId"] = atLocationId,
        };
        return PostAsync(ReserveRoute, body, ct);
    }

    /// <summary>Check body: <c>{userId, locationId, action:check, lines, exceptIds}</c>, at most 200 lines.</summary>
    public static JsonObject CheckBody(string ownerId, string locationId,
        IEnumerable<(string ItemId, string? VariantId, double Quantity)> lines, IEnumerable<string> exceptIds)
    {
        var lineArray = new JsonArray();
        // Lines past the first 200 are dropped silently, so the blocked list never covers them.
        foreach (var line in lines.Take(200))
        {
            var item = new JsonObject { ["itemId"] = line.ItemId };
            if (!string.IsNullOrEmpty(line.VariantId)) item["variantId"] = line.VariantId;
            item["quantity"] = line.Quantity;
            lineArray.Add(item);
        }
        var exceptArray = new JsonArray();
        foreach (var id in exceptIds) exceptArray.Add(id);
        return new JsonObject
        {
            ["userId"] = ownerId, ["locationId"] = locationId, ["action"] = "check",
            ["lines"] = lineArray, ["exceptIds"] = exceptArray,
        };
    }

    /// <summary>Bound on the cart-add "is this already held here" read so it never blocks the till sale.</summary>
    public static System.TimeSpan CheckTimeout { get; set; } = System.TimeSpan.FromSeconds(4);

    /// <summary>
    /// Pre-sell availability read: which added lines' stock is already committed at this location.
    /// <c>exceptIds</c> = lines already in the sale. Bounded by <see cref="CheckTimeout"/>; a timeout or failed
    /// read returns <c>null</c> so add-to-cart never blocks or fails the sale.
    /// </summary>
    public async Task<IReadOnlyList<PosReserveBlocked>?> CheckAsync(string ownerId, string locationId,
        IReadOnlyList<(string ItemId, string? VariantId, double Quantity)> lines, IEnumerable<string> exceptIds,
        CancellationToken ct = default)
    {
        // An empty cart returns an empty list without a request. That empty list is distinct from
        // the null that means the check failed.
        if (lines.Count == 0) return System.Array.Empty<PosReserveBlocked>();
        using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token and the delay below share the same timeout. The request is cancelled at
        // the deadline even if the timer branch does not win.
        cts.CancelAfter(CheckTimeout);
        try
        {
            // Race the request against a timer we own; a late result is ignored and the abandoned task's
            // exception is always observed.
            var req = PostAsync(ReserveRoute, CheckBody(ownerId, locationId, lines, exceptIds), cts.Token);
            // The delay uses the caller's token, not cts, so the timer is unaffected when cts
            // cancels itself.
            var winner = await Task.WhenAny(req, Task.Delay(CheckTimeout, ct)).ConfigureAwait(false);
            if (winner != req)
            {
                cts.Cancel();
                // Reading t.Exception marks a late fault as observed.
                _ = req.ContinueWith(t => t.Exception, TaskScheduler.Default); // observe so it never faults unobserved
                return null; // timed out → fail open
            }
            return PosStockReserve.ParseBlocked(await req.ConfigureAwait(false));
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException || !ct.IsCancellationRequested)
        { return null; }
    }

    /// <summary>
    /// Stock matrix of one product (POST /admin/inventory/stock-matrix). A 404/501 becomes
    /// <see cref="PosReserveUnavailableException"/>; any other StaffApiException propagates.
    /// </summary>
    public async Task<PosProductAvailability> AvailabilityAsync(string ownerId, string productId,
        CancellationToken ct = default)
    {
        var body = new JsonObject { ["userId"] = ownerId, ["productId"] = productId };
        JsonObject res;
        // This calls post directly and applies the same 404/501 mapping as PostAsync.
        try { res = await post(StockMatrixRoute, body, ct).ConfigureAwait(false); }
        catch (Garvora.Orders.Data.StaffApiException ex) when (ex.Status is 404 or 501)
        { throw new PosReserveUnavailableException(ex.Status); }
        return PosStockReserve.ParseAvailability(res, productId);
    }

    /// <summary>True when the reservation endpoint is missing/not implemented (404/501),
    /// or the caller isn't authorized (403).</summary>
    public static bool IsUnavailable(System.Exception e)
        => e is PosReserveUnavailableException
           || (e is Garvora.Orders.Data.StaffApiException se && se.Status == 403);

    /// <summary>The HTTP status behind an availability failure, or 0 when there is none.</summary>
    public static int StatusOf(System.Exception e) => e switch
    {
        Garvora.Orders.Data.StaffApiException se => se.Status,
        PosReserveUnavailableException pu => pu.Status,
        _ => 0,
    };
}
