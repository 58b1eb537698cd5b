using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.StockReserve;

/// <summary>Page-owned buffer of reservations the user agreed to hand over along
/// with a sale. <see cref="OnPaidAsync"/> fulfils the buffered reservations whose
/// SKU was sold and then clears the buffer; reservations for SKUs that were not
/// sold are not fulfilled.</summary>
public sealed class PosStockReserveGuard(PosStockReserveClient client, Func<CancellationToken, Task<string>> ownerId, Action<string, Exception>? onError = null)
{
    readonly Lock _lock = new();
    List<PosReserveLink> _links = [];

    /// <summary>Fulfil client — the page uses it for its own fulfil calls
    /// so there is exactly one HTTP client.</summary>
    public PosStockReserveClient Client => client;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while other threads link or
    /// clear.
    /// </summary>
    public IReadOnlyList<PosReserveLink> Links { get { using (_lock.EnterScope()) return [.. _links]; } }
    public event Action? LinksChanged;

    /// <summary>True when <paramref name="reservationId"/> is already in the
    /// buffer — a repeated Reserve scan of the same code must not link it twice.</summary>
    public bool IsLinked(string reservationId) { using (_lock.EnterScope()) return _links.Any(l => l.ReservationId == reservationId); }

    public void Link(PosReserveLink link)
    {
        using (_lock.EnterScope())
        {
            // A duplicate reservation id is ignored and raises no LinksChanged.
            if (_links.Any(l => l.ReservationId == link.ReservationId)) return;
            _links = [.._links, link];
        }
        // Raised after the lock is released, so handlers run without the lock held.
        LinksChanged?.Invoke();
    }
    public void Clear()
    {
        // Clearing an already empty buffer raises no event.
        using (_lock.EnterScope()) { if (_links.Count == 0) return; _links = []; }
        LinksChanged?.Invoke();
    }

    /// <summary>The pre-payment handshake: check the basket against the chosen
    /// shop/warehouse; when other locations have the missing stock reserved to the
    /// owner, show what and where and ask whether to hand those reservations over.
    /// Confirm = the reservations are queued in the buffer and OnPaidAsync fulfils
    /// them. Decline or stock that cannot be handed over = false. When no location
    /// is chosen, the owner is unknown or the check returns nothing, the result is
    /// true and the sale goes on as usual. formatQty/formatDate render the numbers
    /// and dates, t carries the page's translated words.</summary>
    public async Task<bool> GuardAsync(string locationId, IReadOnlyList<PosReserveGuardLine> lines, string? orderId, PosReserveGuardUi ui, PosStockReserveTexts t, Func<double, string> formatQty, Func<string, string> formatDate, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(locationId)) return true;

        // Lines with zero or negative quantity are not checked, so a basket of only returns
        // passes.
        List<PosReserveGuardLine> sell = [.. lines.Where(l => l.Quantity > 0)];
        if (sell.Count == 0) return true;

        string owner;
        try { owner = await ownerId(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { onError?.Invoke("owner id", ex); return true; }
        if (string.IsNullOrEmpty(owner)) return true;

        // At most two rounds: after a confirmed hand-over the check runs once more,
        // with the buffered reservations excluded via exceptIds.
        IReadOnlyList<PosReserveLink> inBuffer = Links;
        for (var round = 0; round < 2; round++)
        {
            var missing = await client.CheckAsync(owner, locationId,
                sell.Select(l => (l.ItemId, l.VariantId, l.Quantity)).ToList(),
                PosStockReserve.CheckExceptIds(inBuffer, orderId), ct).ConfigureAwait(false);
            if (missing == null || missing.Count == 0) return true; // fully available here (or the check hiccuped: sell as usual)
            // The line name is shown when non-empty; otherwise the SKU itself is shown.
            string message = PosStockReserve.GuardMessage(t, missing, sku => sell.FirstOrDefault(l => l.Sku == sku)?.Name is { Length: > 0 } n ? n : sku, formatQty, formatDate);
            var (handable, links) = PosStockReserve.HandOverPlan(missing, locationId);
            // A hand-over is offered only in the first round; if stock is still missing after it,
            // the blocked notice follows.
            if (round == 0 && handable && links.Count > 0)
            {
                if (!await ui.Confirm(t.GuardTitle, message + "\n\n" + t.GuardAsk, t.GuardIsCustomer, t.GuardCancel).ConfigureAwait(false)) return false;
                // Link skips reservations already buffered, so running the guard again does not
                // queue them twice.
                foreach (PosReserveLink l in links) Link(l);
                inBuffer = Links; // re-check once with the exceptions, before paying
                continue;
            }
            await ui.Alert(t.GuardTitle, message + "\n\n" + t.GuardBlocked).ConfigureAwait(false);
            return false;
        }
        return true;
    }

    /// <summary>Called right after a sale committed: fulfils every buffered
    /// reservation whose SKU was sold and clears the buffer.
    /// False = at least one fulfil failed or the owner is unknown; the buffer is
    /// cleared regardless, so a stale reservation can never be fulfilled later
    /// against the next sale.</summary>
    public async Task<bool> OnPaidAsync(string locationId, IReadOnlyCollection<string> soldSkus, CancellationToken ct = default)
    {
        string owner;
        List<PosReserveLink> done;
        // The buffer is taken and emptied before any await, so links added afterwards belong to
        // the next sale.
        using (_lock.EnterScope())
        {
            done = [.. _links.Where(l => soldSkus.Contains(l.Sku))];
            _links = [];
        }
        LinksChanged?.Invoke();
        // When no sold SKU was linked, this returns true without looking up the owner.
        if (done.Count == 0) return true;

        try { owner = await ownerId(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { onError?.Invoke("owner id", ex); return false; }
        if (string.IsNullOrEmpty(owner)) return false;

        // Fulfils run concurrently; one failure does not stop the others but makes the result
        // false.
        var results = await Task.WhenAll(done.Select(async l =>
        {
            try
            {
                await client.ActionAsync(owner, locationId, l.ReservationId, l.AtLocationId, "fulfil", ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                onError?.Invoke("fulfil", ex);
                return false;
            }
        })).ConfigureAwait(false);
        return results.All(ok => ok);
    }
}
