using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Orders.Data;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>
/// Reads the staff call journal, closes calls and looks up what is known about a caller.
/// </summary>
public sealed class LastCallerClient
{
    /// <summary>
    /// Live reads and call closing both post to this one path; the body built for each decides the
    /// operation.
    /// </summary>
    public const string Path = "/admin/kb/coach/callcenter";

    /// <summary>One signed call against the staff API, cancellable.</summary>
    private readonly Func<string, JsonObject, CancellationToken, Task<JsonObject>> _post;
    /// <summary>The data bucket (for the phone to id map) and the session naming it.
    /// Both optional: without them the identity answers null.</summary>
    private readonly IS3Storing? _s3;
    private readonly ISessionProviding? _sessions;
    /// <summary>Opens the caller's last order by its domain and id. Optional; without
    /// it no delivery address is looked up.</summary>
    private readonly Func<string, string, CancellationToken, Task<OrderFile>>? _orderDoc;
    /// <summary>Reads the PII of an order that carries the PII marker. Optional; without
    /// it such an order yields no address.</summary>
    private readonly Func<string, string, CancellationToken, Task<JsonObject>>? _orderPii;

    public LastCallerClient(
        Func<string, JsonObject, CancellationToken, Task<JsonObject>> post,
        IS3Storing? s3 = null,
        ISessionProviding? sessions = null,
        Func<string, string, CancellationToken, Task<OrderFile>>? orderDoc = null,
        Func<string, string, CancellationToken, Task<JsonObject>>? orderPii = null)
    {
        _post = post;
        _s3 = s3;
        _sessions = sessions;
        _orderDoc = orderDoc;
        _orderPii = orderPii;
    }

    /// <summary>The real client, posting through the staff API.
    /// <paramref name="orderDoc"/> and <paramref name="orderPii"/> are optional.</summary>
    public static LastCallerClient Of(
        StaffApi api, IS3Storing s3, ISessionProviding sessions,
        Func<string, string, CancellationToken, Task<OrderFile>>? orderDoc = null,
        Func<string, string, CancellationToken, Task<JsonObject>>? orderPii = null)
        => new(api.PostAsync, s3, sessions, orderDoc, orderPii);

    /// <summary>The live list. A refused journal (403 or 404) answers NoJournal; any
    /// other staff API failure answers Unavailable.</summary>
    public async Task<CallerLiveOutcome> LiveAsync(string ownerId, string locationId, CancellationToken ct = default)
    {
        try
        {
            // Only StaffApiException is caught below, so cancellation and any other exception
            // reach the caller.
            JsonObject response = await _post(Path, PosCaller.LiveBody(ownerId, locationId), ct).ConfigureAwait(false);
            return new CallerLiveOutcome.Done(PosCaller.ParseLive(response));
        }
        catch (StaffApiException e) when (e.Status is 403 or 404)
        {
            // The status is kept so a caller can tell a 403 from a 404.
            return new CallerLiveOutcome.NoJournal(e.Status);
        }
        catch (StaffApiException e)
        {
            return new CallerLiveOutcome.Unavailable(e.Message);
        }
    }

    /// <summary>Close a call with its order. False when the staff API refused.</summary>
    public async Task<bool> OutcomeAsync(string ownerId, string locationId, string callId, string orderId, CancellationToken ct = default)
    {
        try
        {
            // The response is ignored; any answer without a StaffApiException counts as closed.
            await _post(Path, PosCaller.OutcomeBody(ownerId, locationId, callId, orderId), ct).ConfigureAwait(false);
            return true;
        }
        catch (StaffApiException)
        {
            // Cancellation and transport failures are not turned into false and propagate.
            return false;
        }
    }

    /// <summary>The recognized caller, or null when the bucket answers nothing for
    /// this number, no key can be built, or the POS holds neither session nor reader.</summary>
    public async Task<CallerIdentity?> IdentityAsync(string locationId, string phone, CancellationToken ct = default)
    {
        // Without both bucket and session, no key is built and nothing is read.
        if (_s3 == null || _sessions == null)
        {
            return null;
        }
        try
        {
            // A null owner id is passed on as an empty string, and PhonesKey decides whether a key
            // can still be built.
            string? key = PosCaller.PhonesKey(await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) ?? "", locationId, phone);
            if (key == null)
            {
                return null;
            }
            // The phone map lives in the data bucket named by the current session's brand.
            return PosCaller.ParseIdentity(await _s3.DownloadTextAsync(_sessions.Brand.DataBucket, key, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is GarvoraCoreException or StaffApiException or HttpRequestException or IOException)
        {
            // The listed failures read as an unknown caller; cancellation and any other exception
            // propagate.
            return null;
        }
    }

    /// <summary>The caller's last delivery address: the last order on file is opened
    /// and its address read; an order carrying the PII marker is re-read through the
    /// PII route. Any failure other than cancellation answers null.</summary>
    public async Task<(string Line, string? Detail)?> LastDeliveryAsync(string locationId, string phone, CancellationToken ct = default)
    {
        // Without the order reader, the identity is not looked up either.
        if (_orderDoc == null)
        {
            return null;
        }
        CallerDeliveryRef? last;
        // This lookup runs outside the try below, so its own rules apply; a caller with no
        // recorded last delivery answers null.
        if (await IdentityAsync(locationId, phone, ct).ConfigureAwait(false) is { LastDelivery: { } found })
        {
            last = found;
        }
        else
        {
            return null;
        }
        try
        {
            OrderFile file = await _orderDoc(last.Domain, last.OrderId, ct).ConfigureAwait(false);
            (string Line, string? Detail)? address = PosDelivery.AddressOf(file);
            if (address != null)
            {
                // An address on the plain order wins; the PII route is tried only when it holds
                // none.
                return address;
            }
            // Only an order with the PII marker is re-read.
            if (_orderPii != null && PosDelivery.HasPiiMarker(file))
            {
                // The PII read uses the same domain and order id as the plain read.
                return PosDelivery.AddressOfPii(await _orderPii(last.Domain, last.OrderId, ct).ConfigureAwait(false));
            }
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is rethrown so an abandoned lookup is not reported as no address.
            return null;
        }
    }
}
