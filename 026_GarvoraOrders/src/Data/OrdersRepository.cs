using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Orders.Data;

/// <summary>
/// The orders read seam: the per-location AGGREGATE is the order list
/// read, and FULL order details (the canon
/// <c>orders/{DOMAIN}/{ID}.order.json</c>) are read directly from the
/// public, convention-addressed documents. Read-only; no writes happen
/// here.
/// </summary>
public sealed class OrdersRepository(
    IS3Storing storage, ISessionProviding sessions,
    Func<CancellationToken, Task<string>> fetchAggregateText,
    Func<CancellationToken, Task<(string Text, long ModifiedUnixMilliseconds)?>>
        peekAggregateTextAged)
{
    /// <summary>A host's repository over the signed-in session: the owner's order list through 022's
    /// <see cref="Garvora.Auth.Orders.OrdersLiveList"/> (the cloud's live list, the owner's
    /// <c>users/{owner}/orders.user.json</c> when the cloud is out of reach), its held copy for the peek.</summary>
    public static OrdersRepository ForSession(Garvora.Auth.AuthServices auth)
    {
        var sessions = auth.Sessions;
        var list = new Garvora.Auth.Orders.OrdersLiveList(new Garvora.Auth.Orders.SessionOrdersListAuth(sessions),
            new Garvora.Auth.Orders.SwrOrdersStore(auth.Cache),
            async ct => await auth.Storage.DownloadTextAsync(sessions.Brand.DataBucket,
                $"users/{await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false)}/orders.user.json", ct).ConfigureAwait(false) ?? "{}",
            auth.Http);
        return new OrdersRepository(auth.Storage, sessions, list.FetchAggregateTextAsync, async ct =>
            await list.PeekAggregateTextAgedAsync(ct).ConfigureAwait(false) is { } held
                ? (held.Text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - held.AgeMs)
                : null);
    }

    /// <summary>The canon public URL of one order document.</summary>
    private string CanonUrl(string domainFolder, string orderId) =>
        $"{sessions.Brand.OrdersPublicBase}/{OrdersAggregate.CanonKey(domainFolder, orderId)}";

    /// <summary>All orders — the location's AGGREGATE. A non-retryable
    /// read failure yields an EMPTY list; every other failure
    /// propagates.</summary>
    public async Task<IReadOnlyList<OrderSummary>> FetchOrdersAsync(
        CancellationToken ct = default)
    {
        // Declared outside the try so Parse runs after it. A malformed aggregate throws from Parse
        // and is never turned into an empty list by the filter below.
        string text;
        // Exceptions that fail the filter are not caught at all, so retryable failures and
        // cancellation leave unchanged.
        try { text = await fetchAggregateText(ct).ConfigureAwait(false); }
        // A missing aggregate (NotFound) fails empty; other failures still
        // propagate to the host. Cancellation passes through.
        catch (Exception ex) when (ex is not OperationCanceledException
            && StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
        { return Array.Empty<OrderSummary>(); }
        // A null document parses to an empty list here, not to null.
        return OrdersAggregate.Parse(text);
    }

    /// <summary>Aggregate peek: returns the parsed orders and the modified
    /// instant. No snapshot or an unparseable body is null.</summary>
    public async Task<(IReadOnlyList<OrderSummary> Orders, long ModifiedUnixMilliseconds)?>
        PeekOrdersAgedAsync(CancellationToken ct = default)
    {
        var snapshot = await peekAggregateTextAged(ct).ConfigureAwait(false);
        // No cached snapshot at all is null, which is distinct from a snapshot holding no orders.
        if (snapshot is not { } earlier) return null;
        try
        {
            // Only JsonException becomes null. A null document still yields an empty list, and the
            // modified instant is passed through unchanged.
            return (OrdersAggregate.Parse(earlier.Text), earlier.ModifiedUnixMilliseconds);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One order's full details (the canon, read directly).</summary>
    public async Task<OrderFile> FetchOrderDetailsAsync(
        string domainFolder, string orderId, CancellationToken ct = default)
    {
        var url = CanonUrl(domainFolder, orderId);
        // With no reader set, the document is fetched directly. Otherwise the reader gets the
        // order id and a fetch against the same URL that it may invoke with its own token.
        var json = DocReader is null
            ? await storage.GetPublicAsync(url, ct).ConfigureAwait(false)
            // The same document route, passed through the reader.
            : await DocReader(orderId, c => storage.GetPublicAsync(url, c), ct).ConfigureAwait(false);
        // A null deserializer result throws instead of returning null, so callers get either a
        // details object or an exception.
        return GarvoraJson.Deserialize<OrderFile>(json)
            ?? throw new JsonException("order canon: null");
    }

    /// <summary>An optional reader the document fetch is routed through.</summary>
    public Func<string, Func<CancellationToken, Task<string>>, CancellationToken, Task<string>>? DocReader { get; set; }

    /// <summary>One order's raw canon document.</summary>
    public async Task<JsonObject> FetchOrderCanonAsync(
        string domainFolder, string orderId, CancellationToken ct = default)
    {
        var json = await storage.GetPublicAsync(
            CanonUrl(domainFolder, orderId), ct).ConfigureAwait(false);
        // Arrays, scalars and JSON null all fail the cast and throw, so only an object is
        // returned.
        return JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("order canon: not an object");
    }

    /// <summary>The STALE-ALWAYS cached canon, or null (never blocks the
    /// UI thread on a cache miss).</summary>
    public JsonObject? PeekOrderCanon(string domainFolder, string orderId)
    {
        // PeekPublic is synchronous, so only an already cached copy is read and nothing is
        // downloaded.
        var text = storage.PeekPublic(CanonUrl(domainFolder, orderId));
        if (text is null) return null;
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>The STALE-ALWAYS cached order details, or null on a cache
    /// miss or an unparseable document.</summary>
    public OrderFile? PeekOrderDetails(string domainFolder, string orderId)
    {
        var text = storage.PeekPublic(CanonUrl(domainFolder, orderId));
        if (text is null) return null;
        // A null deserializer result is returned as is, the same as a miss.
        try { return GarvoraJson.Deserialize<OrderFile>(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>The LOOKUP-ONLY phone ledger.
    /// Under-6-digit phone, missing location or any read failure → null.
    /// </summary>
    public async Task<PhoneOrdersFile?> FetchPhoneOrdersAsync(
        string locationId, string phone, CancellationToken ct = default)
    {
        // Keeps ASCII digits only, so "+1 (555) 010-9999" becomes "15550109999" and differently
        // formatted numbers share one ledger path.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Checked before any owner lookup or download, so a short number or a blank location makes
        // no network call.
        if (digits.Length < 6 || string.IsNullOrWhiteSpace(locationId)) return null;
        try
        {
            // The owner lookup sits inside the try, so failing to resolve the owner also yields
            // null.
            var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var text = await storage.DownloadTextAsync(
                sessions.Brand.DataBucket,
                $"users/{owner}/locations/{locationId}/phones/{digits}/orders.json",
                ct).ConfigureAwait(false);
            return GarvoraJson.Deserialize<PhoneOrdersFile>(text);
        }
        // The lookup is absence-safe: malformed or transport failure is an
        // empty ledger. Cancellation passes through.
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }
}
