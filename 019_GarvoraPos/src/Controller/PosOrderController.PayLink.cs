using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PayLink;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// The online-pay link page URL for the order. Null when the location
    /// is unknown or its folder has no s3Prefix.
    /// </summary>
    public async Task<string?> PayLinkOrderUrlAsync(OrderSummary o, string locale,
        CancellationToken ct = default)
    {
        var loc = LocationFor(o.LocationId);
        // Without a storefront prefix there is no page to link to.
        if (loc is null || string.IsNullOrWhiteSpace(loc.S3Prefix)) return null;
        var brand = SessionBrand.Shared.Current.Domain;
        // The demo zone flag is looked up per prefix and brand, and it changes the storefront base
        // URL.
        var demo = await DemoZoneAsync(loc.S3Prefix, brand, ct);
        return PosPayLink.OrderUrl(
            QrPayFlow.Storefront(loc.S3Prefix, brand, locale, demo), o.OrderId);
    }

    /// <summary>
    /// POST /admin/payments/pos-pay-link action='create' — one attempt,
    /// no silent retry. Sent as the location owner.
    /// </summary>
    public async Task<PayLinkCall> PayLinkCreateAsync(OrderSummary o, string channel,
        string contact, string customerId, string lang, string url, string opId,
        CancellationToken ct = default)
    {
        var owner = await PayLinkOwnerAsync(ct);
        // If the owner cannot be read, the call is refused before the gate or any POST.
        if (owner is null) return new PayLinkCall.Refused("error");
        return await PayLinkCallAsync(PosPayLink.CreateBody(owner, o.LocationId,
            _orders.OrderFolder(o.LocationId), o.OrderId, channel, contact,
            customerId, lang, url, opId), ct);
    }

    /// <summary>Cancel the order's pay link.</summary>
    public async Task<PayLinkCall> PayLinkCancelAsync(OrderSummary o,
        CancellationToken ct = default)
    {
        var owner = await PayLinkOwnerAsync(ct);
        return owner is null ? new PayLinkCall.Refused("error")
            : await PayLinkCallAsync(PosPayLink.ActionBody("cancel", owner,
                o.LocationId, _orders.OrderFolder(o.LocationId), o.OrderId), ct);
    }

    public async Task<PayLinkCall> PayLinkStatusAsync(OrderSummary o,
        CancellationToken ct = default)
    {
        var owner = await PayLinkOwnerAsync(ct);
        return owner is null ? new PayLinkCall.Refused("error")
            : await PayLinkCallAsync(PosPayLink.ActionBody("status", owner,
                o.LocationId, _orders.OrderFolder(o.LocationId), o.OrderId), ct);
    }

    /// <summary>
    /// A confirmed pay link: refresh the order feed so the next list read
    /// shows the order paid.
    /// </summary>
    public async Task PayLinkPaidAsync(string orderId)
    {
        // A failed refresh is reported but not thrown. The link is already paid, and only the feed
        // lags. Cancellation still propagates.
        try { await _orders.RefreshAsync(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, $"pay link {orderId}: feed refresh");
        }
    }

    /// <summary>
    /// The location owner, or null when the read fails.
    /// </summary>
    private async Task<string?> PayLinkOwnerAsync(CancellationToken ct)
    {
        // Any failure except cancellation becomes null. Callers map null to Refused("error").
        try { return await _s.OwnerId(ct); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// The shared call path: the gate, then one POST. A status code goes
    /// through the refusal mapping, a network fault returns
    /// Refused(offline), anything else a generic refusal; each is reported.
    /// </summary>
    private async Task<PayLinkCall> PayLinkCallAsync(JsonObject body, CancellationToken ct)
    {
        // Design mode is refused silently, before any network call or report.
        if (PosWriteGate.Current.Refuses(PosWritePoint.OrderSignal, nameof(PayLinkCallAsync)))
            return new PayLinkCall.Refused("design_mode");
        // These ids are read only for the error reports below.
        var orderId = body["orderId"]?.GetValue<string>();
        var action = body["action"]?.GetValue<string>();
        try
        {
            return PosPayLink.Parse(await _s.Post("/admin/payments/pos-pay-link", body, ct));
        }
        catch (StaffApiException e)
        {
            // The HTTP status and body go through the refusal mapping. The report names the
            // action, the order, the status and the refusal code.
            var refused = PosPayLink.RefusalOf(e.Status, e.Body);
            _o.OnError?.Invoke(new InvalidOperationException(
                $"pay link {action} {orderId}: {e.Status} {refused.Code}"),
                "pay link refused");
            return refused;
        }
        catch (HttpRequestException e)
        {
            _o.OnError?.Invoke(e, $"pay link {action} {orderId}: network");
            // A network fault maps to its own code, so the caller can tell offline apart from a
            // refusal.
            return new PayLinkCall.Refused("paylink.offline");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other failure is reported and becomes a generic refusal. Cancellation is left to
            // propagate.
            _o.OnError?.Invoke(e, $"pay link {action} {orderId}");
            return new PayLinkCall.Refused("error");
        }
    }
}
