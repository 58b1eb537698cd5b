using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Data;

/// Manager Portal data layer (B3.2): the per-domain orders aggregate +
/// per-order canon + (B3.3) per-phone pointers — reads only, IS3Storing
/// owns transport. A missing aggregate maps to empty (the screen
/// states "nothing synced" rather than erroring); order detail failures
/// propagate (per-screen error states).
public sealed class OrdersRepository
{
    // `sessions` (the ISessionProviding companion) is threaded from the
    // call site (App.Sessions). Reads go to the session OWNER's namespace.
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;
    private readonly Func<CancellationToken, Task<string?>> _fetchAggregateText;
    private readonly Func<CancellationToken, Task<(string Text, long ObjectMs)?>> _peekAggregateTextAged;

    public OrdersRepository(IS3Storing storage, ISessionProviding sessions,
        Func<CancellationToken, Task<string?>> fetchAggregateText,
        Func<CancellationToken, Task<(string Text, long ObjectMs)?>> peekAggregateTextAged)
    {
        _storage = storage;
        _sessions = sessions;
        _fetchAggregateText = fetchAggregateText;
        _peekAggregateTextAged = peekAggregateTextAged;
    }

    /// The per-order canon URL for a domain + order (canon key
    /// uppercased, under the public orders base).
    private string CanonUrl(string d, string id) =>
        $"{_sessions.Brand.OrdersPublicBase}/{OrdersAggregate.CanonKey(d, id)}";

    /// <summary>
    /// A missing aggregate returns an empty list; any other read failure, and cancellation,
    /// propagates to the caller.
    /// </summary>
    public async Task<IReadOnlyList<OrderSummary>> FetchOrdersAsync(CancellationToken ct = default)
    {
        string? raw;
        try { raw = await _fetchAggregateText(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException
            && StorageReadFailures.Classify(e) == StorageReadFailure.Missing) { return Array.Empty<OrderSummary>(); }
        // A JsonException from malformed aggregate text is not caught here and reaches the caller.
        return OrdersAggregate.Parse(raw);
    }

    /// Memory-only render paint. Cache miss or unparseable text → null
    /// (fetch owns it).
    public async Task<(IReadOnlyList<OrderSummary> Rows, long ObjectMs)?> PeekOrdersAgedAsync(
        CancellationToken ct = default)
    {
        // A null tuple means a cache miss; the object timestamp is passed through with the parsed
        // rows.
        var raw = await _peekAggregateTextAged(ct).ConfigureAwait(false);
        if (raw is not var (text, objectMs)) return null;
        try
        {
            var rows = OrdersAggregate.Parse(text);
            return (rows, objectMs);
        }
        catch (JsonException) { return null; }
    }

    /// `DocReader`: a single optional seam — when set,
    /// `FetchOrderDetailsAsync` reads the order canon through it;
    /// production leaves null (direct read via IS3Storing).
    public Func<string, Func<CancellationToken, Task<string>>, CancellationToken, Task<string>>? DocReader { get; set; }

    /// <summary>
    /// Unlike the peek, a read or parse failure is thrown, and a JSON null body becomes a
    /// JsonException.
    /// </summary>
    public async Task<OrderFile> FetchOrderDetailsAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
    {
        var url = CanonUrl(domainFolder, orderId);
        // Copied to a local so that a concurrent change to the property cannot swap the reader
        // between the null check and the call.
        var docRead = DocReader;
        var raw = docRead is not null
            ? await docRead(orderId, c => _storage.GetPublicAsync(url, c), ct).ConfigureAwait(false)
            : await _storage.GetPublicAsync(url, ct).ConfigureAwait(false);
        return GarvoraJson.Deserialize<OrderFile>(raw)
            ?? throw new JsonException("order canon: null");
    }

    /// The order canon as the raw UNKNOWN-FIELD-PRESERVING JSON object
    /// (TX2.2a-rev): every historical field the client's model does not
    /// declare survives intact for a void rewrite. Same transport as
    /// FetchOrderDetailsAsync.
    public async Task<JsonObject> FetchOrderCanonAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
    {
        var url = CanonUrl(domainFolder, orderId);
        var raw = await _storage.GetPublicAsync(url, ct).ConfigureAwait(false);
        // Parsed into a mutable node tree rather than the model, so that fields the model does not
        // declare are kept. A valid array or scalar body is rejected.
        return JsonNode.Parse(raw) as JsonObject
            ?? throw new JsonException("order canon: not an object");
    }

    /// Synchronous cache peek of the order canon (memory paint); not
    /// cached or unparseable → null.
    public OrderFile? PeekOrderDetails(string domainFolder, string orderId)
    {
        // Reads the cache only, with no network, and the same canon URL as the async fetch.
        var raw = _storage.PeekPublic(CanonUrl(domainFolder, orderId));
        if (raw is null) return null;
        try { return GarvoraJson.Deserialize<OrderFile>(raw); }
        catch (JsonException) { return null; }
    }

    /// Per-phone orders pointer: {name, orders[]} at
    /// users/{ownerId}/locations/{locationId}/phones/{digits}/orders.json,
    /// entries newest first. Missing/malformed → null (the panel falls
    /// back to the count-only view).
    public async Task<PhoneOrdersFile?> FetchPhoneOrdersAsync(string locationId, string phone,
        CancellationToken ct = default)
    {
        // Keeps only ASCII digits, so "+1 (555) 123-4567" becomes "15551234567" and formatting
        // variants share one key.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Fewer than six digits or a blank location returns null without any storage read.
        if (digits.Length < 6 || string.IsNullOrWhiteSpace(locationId)) return null;
        try
        {
            // The pointer lives under the session owner's namespace, not the signed-in member's.
            var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var raw = await _storage.DownloadTextAsync(_sessions.Brand.DataBucket,
                $"users/{owner}/locations/{locationId}/phones/{digits}/orders.json", ct).ConfigureAwait(false);
            return GarvoraJson.Deserialize<PhoneOrdersFile>(raw);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}
