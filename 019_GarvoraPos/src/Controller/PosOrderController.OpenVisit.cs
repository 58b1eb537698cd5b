/*
 * Opens a reservation's visit in the POS order screens and checks whether a sale's payment reached
 * the server. OpenVisitAsync picks the visit order among a stored id and six derived slots.
 * Depending on that order's state, it either opens a supplement for lines not yet paid, reports a
 * deposit to collect, adds work lines to the live order, or starts a new order. BillLandedAsync
 * and ConfirmPriorAttemptAsync ask the payment-queue delegate on _s first. They fall back to the
 * canonical order's posPayment.paidAt or the saga store. _visitAppend is set just before
 * StartAddItems so the loaded order knows which lines to add.
 */
using System.Text.Json;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Taking;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using System.Text.Json.Nodes;
using Garvora.Pos.Sync;

namespace Garvora.Pos.Controller;

/// <summary>
/// Owns the Pos order workflow behind the runner form: the new, sale, and payment UI frames,
/// their session state, and every render/action handler. The form keeps shell concerns only.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    public async Task<VisitOpenResult> OpenVisitAsync(Garvora.Orders.Hall.Reservation r,
        string locationId, Func<string, VisitCatalogHit> catalog,
        IReadOnlyList<ProviderOffering> offerings, CancellationToken ct)
    {
        if (!PosAppointmentCheckout.CanCheckout(r))
        {
            return new VisitOpenResult(VisitOpenOutcome.NotBillable, 0);
        }
        var info = LocationFor(locationId);
        if (info is null)
        {
            return new VisitOpenResult(VisitOpenOutcome.NoLocation, 0);
        }
        var text = PosAppointmentTexts.ForLocale(_o.Locale);
        var folder = _orders.OrderFolder(locationId);
        var visitIds = new List<string>();
        // A stored orderId is tried first unless settlement is the string "void". If settlement is
        // absent, its default element is not a string, so the id is kept.
        if (r.UnknownFields?.GetValueOrDefault("orderId") is { ValueKind: JsonValueKind.String } idKnown)
        {
            var knownId = idKnown.GetString() ?? "";
            var voidOrder = r.UnknownFields!.GetValueOrDefault("settlement");
            if (knownId.Length > 0 && (voidOrder.ValueKind != JsonValueKind.String
                || voidOrder.GetString() != "void"))
            {
                visitIds.Add(knownId);
            }
        }
        // Six derived slot ids follow. The case-insensitive Contains keeps a stored id that equals
        // a slot from appearing twice.
        for (var i = 0; i < 6; i++)
        {
            var slot = ReservationPreorder.VisitOrderId(r.Id, i);
            if (!visitIds.Contains(slot, StringComparer.OrdinalIgnoreCase))
            {
                visitIds.Add(slot);
            }
        }
        string? visitId = null;
        OrderSummary? liveOrder = null;
        OrderFile? settledVisit = null;
        var settledSeen = false;
        // The first id with no order, or the first non-void order, becomes the visit. For example,
        // if slot 0 is void and slot 1 has nothing, visitId is slot 1 and a new order starts.
        foreach (var id in visitIds)
        {
            var pair = await VisitOrderAsync(folder, id, ct);
            if (pair.Full is null && pair.InList is null)
            {
                visitId = id;
                break;
            }
            var st = pair.Full?.Status ?? pair.InList?.Status;
            if (ReservationPreorder.Void(st))
            {
                continue;
            }
            visitId = id;
            // When only the list entry exists, settledVisit stays null and the paid lines cannot
            // be read.
            if (ReservationPreorder.Settled(st, pair.Full?.PaymentStatus ?? pair.InList?.PaymentStatus))
            {
                settledSeen = true;
                settledVisit = pair.Full;
                break;
            }
            // With no list entry, the summary is built from the full file, which must exist
            // because both were not null.
            liveOrder = pair.InList ?? Summary(id, pair.Full!, locationId);
            break;
        }
        // This is reached only when every candidate id holds a void order.
        if (visitId is null)
        {
            return new VisitOpenResult(VisitOpenOutcome.Failed, 0);
        }
        var currency = info.Currency;
        var work = PosAppointmentCheckout.WorkLines(r, locationId, currency, catalog, offerings, text.FallbackName);
        if (settledSeen)
        {
            if (settledVisit is null)
            {
                return new VisitOpenResult(VisitOpenOutcome.AlreadyPaid, 0);
            }
            // Line ids from the settled visit, plus any settled supplements below, form the set
            // already paid for.
            var paid = settledVisit.Items.Select(i => i.LineId).ToHashSet(StringComparer.Ordinal);
            string? supplementId = null;
            OrderFile? deltaFile = null;
            OrderSummary? deltaSummary = null;
            // Supplement slots are scanned like visit slots. Settled supplements add their lines
            // to paid and the scan goes on. The first empty slot or open supplement stops it.
            for (var slot = 0; slot < 6; slot++)
            {
                var id = PosAppointmentCheckout.SupplementOrderId(r.Id, slot);
                var pair = await VisitOrderAsync(folder, id, ct);
                if (pair.Full is null && pair.InList is null)
                {
                    supplementId = id;
                    break;
                }
                var st = pair.Full?.Status ?? pair.InList?.Status;
                if (ReservationPreorder.Void(st))
                {
                    continue;
                }
                if (ReservationPreorder.Settled(st, pair.Full?.PaymentStatus ?? pair.InList?.PaymentStatus))
                {
                    foreach (var line in pair.Full?.Items ?? new())
                    {
                        paid.Add(line.LineId);
                    }
                    continue;
                }
                supplementId = id;
                deltaFile = pair.Full;
                deltaSummary = pair.InList ?? (pair.Full is null
                    ? null : Summary(id, pair.Full, locationId));
                break;
            }
            // Work lines are checked against lines already paid and lines already in the open
            // supplement. For example, with work A, B and C, A paid on the visit, B paid on
            // supplement 0 and slot 1 empty, rest is only C.
            var rest = PosAppointmentCheckout.Missing(work, paid.Concat(deltaFile?.Items.Select(i => i.LineId)
                ?? Array.Empty<string>()));
            // && binds first. The result is AlreadyPaid when all six slots are used up, or when no
            // open supplement exists and nothing is missing.
            if (supplementId is null || deltaSummary is null && rest.Count == 0)
            {
                return new VisitOpenResult(VisitOpenOutcome.AlreadyPaid, 0);
            }
            var supplement = new PreorderContext(r, locationId, supplementId, true);
            if (deltaSummary is not null)
            {
                // An open supplement is loaded with the missing lines queued in _visitAppend, or
                // with it cleared when nothing is missing.
                _visitAppend = rest.Count > 0 ? (supplementId, rest, null) : null;
                StartAddItems(deltaSummary, supplement);
            }
            else
            {
                // With no open supplement, a new order under the supplement id receives the
                // missing lines directly.
                StartNewOrder(null, locationId, supplement);
                AppendVisitLines(rest);
            }
            _orders.ShowFlash(text.PosSupplement);
            return new VisitOpenResult(VisitOpenOutcome.Opened, 0);
        }
        // An available deposit ends the call with its minor-unit amount, and no order is opened.
        var deposit = PosAppointmentCheckout.Deposit(r, visitId, currency);
        if (deposit is not null && deposit.AvailableMinor > 0)
        {
            return new VisitOpenResult(VisitOpenOutcome.DepositOnSite, deposit.AvailableMinor);
        }
        var context = new PreorderContext(r, locationId, visitId, false);
        if (liveOrder is not null)
        {
            // The live visit gets the work lines queued with the PosAdded message, or _visitAppend
            // is cleared when there is no work.
            _visitAppend = work.Count > 0 ? (visitId, work, text.PosAdded) : null;
            StartAddItems(liveOrder, context);
            return new VisitOpenResult(VisitOpenOutcome.Opened, 0);
        }
        // The catalog is queried only when the reservation names a service item.
        var service = string.IsNullOrWhiteSpace(r.ServiceItemId)
            ? null
            : catalog(r.ServiceItemId);
        var serviceLine = PosAppointmentCheckout.ServiceLine(r, NewLineId(), locationId, currency,
            service, offerings, text.ServiceFallback);
        StartNewOrder(null, locationId, context);
        // The service line, if any, goes ahead of the work lines.
        var lines = (serviceLine is null
            ? Array.Empty<TicketLine>()
            : new[] { serviceLine }).Concat(work).ToArray();
        AppendVisitLines(lines);
        _orders.ShowFlash(text.VisitPrepared);
        return new VisitOpenResult(VisitOpenOutcome.Opened, 0);
    }

    /// <summary>
    /// Whether the sale's bill reached the server: a queued payment counts as landed, otherwise
    /// the canonical order must carry this sale's payment stamp. Null when the order cannot be
    /// fetched, so the outcome is unknown.
    /// </summary>
    public async Task<bool?> BillLandedAsync(SaleSaga saga, CancellationToken ct)
    {
        var queued = _s.PaymentQueued;
        // A payment still in the local queue counts as landed, without asking the server.
        if (queued is not null && await queued(saga.OrderId, saga.PaidAt, ct))
        {
            return true;
        }
        JsonObject canon;
        try
        {
            canon = await _orders.FetchOrderCanonAsync(saga.DomainFolder, saga.OrderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
        // True only when paidAt is a string exactly equal to the saga's PaidAt.
        return canon["posPayment"] is JsonObject p && p["paidAt"] is JsonValue v
            && v.TryGetValue(out string? at) && at == saga.PaidAt;
    }

    /// <summary>
    /// Resolves what an earlier offline attempt at this sale left behind: a paid saga counts as
    /// landed, otherwise the payment queue decides whether it landed or is dropped; the result
    /// is unknown when the queue cannot tell.
    /// </summary>
    private async Task<PriorAttempt> ConfirmPriorAttemptAsync(OfflineSaleContext sale, CancellationToken ct)
    {
        // Without a saga store, nothing is known about earlier attempts.
        SaleSagaStore? store = _issuer.Sagas;
        if (store is null)
        {
            return PriorAttempt.None;
        }
        SaleSaga? prior;
        try
        {
            // This finds the first offline saga for the same order, ignoring case.
            prior = store.All().FirstOrDefault(x => x.Offline
                && string.Equals(x.OrderId, sale.OrderId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(ex, "offline sale saga read failed");
            return PriorAttempt.Unreadable;
        }
        if (prior is null)
        {
            return PriorAttempt.None;
        }
        // A saga already in the Paid phase needs no queue lookup.
        if (prior.Phase == SalePhase.Paid)
        {
            return PriorAttempt.Landed;
        }
        bool? paid;
        try
        {
            var q = _s.PaymentQueued;
            // A missing delegate gives null, so the result is Unknown.
            paid = q is null ? null : await q(prior.OrderId, prior.PaidAt, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "offline payment lookup failed");
            paid = null;
        }
        // A confirmed payment marks the saga paid. A definite miss drops the saga and reports no
        // prior attempt.
        if (paid is true)
        {
            _issuer.SalePaid(prior);
            return PriorAttempt.Landed;
        }
        if (paid is false)
        {
            _issuer.SaleDropped(prior);
            return PriorAttempt.None;
        }
        return PriorAttempt.Unknown;
    }
}
