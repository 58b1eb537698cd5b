using Garvora.Auth.Net;
using Garvora.Auth.Orders;
using Garvora.Core.Cache;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Delivery.Lifecycle;

namespace Garvora.Courier.Core;

/// <summary>Order data for the courier portal. The aggregate order list is
/// read through the <see cref="OrdersLiveList"/> coherence engine. Order
/// details are read from the public orders base of the brand.</summary>
public sealed class OrdersRepository
{
    private readonly IS3Storing _s3;
    private readonly ICourierAccount _account;
    private readonly OrdersLiveList _live;

    public OrdersRepository(IS3Storing s3, ICourierAccount account, OrdersLiveList live)
    {
        _s3 = s3;
        _account = account;
        _live = live;
    }

    /// <summary>The production coherence engine: an <see cref="SwrOrdersStore"/>
    /// plus the live aggregate read.</summary>
    public static OrdersLiveList CreateLiveList(
        IS3Storing s3, ICourierAccount account, IOrdersListAuth auth, SwrCache cache,
        AuthHttp? http = null, ICoreLog? log = null) =>
        new(
            auth,
            new SwrOrdersStore(cache),
            ct => ReadAggregateDirectAsync(s3, account, ct),
            http, log);

    /// <summary>Live aggregate read (`users/{userId}/orders.user.json`).</summary>
    private static async Task<string> ReadAggregateDirectAsync(
        IS3Storing s3, ICourierAccount account, CancellationToken ct)
    {
        // Brand and user id are resolved on every read, so the path follows the current account.
        var brand = await account.BrandAsync(ct).ConfigureAwait(false);
        var userId = await account.OwnerIdAsync(ct).ConfigureAwait(false);
        return await s3.DownloadTextAsync(
                brand.DataBucket, $"users/{userId}/orders.user.json", ct)
            .ConfigureAwait(false);
    }

    /// <summary>Leniently parse an aggregate body into order refs. Each entry
    /// whose value is a JSON object is kept under its verbatim key. An order
    /// number that cannot be parsed becomes 0, and a missing status becomes
    /// `"new"`. A missing `updatedAt` falls back to the session start. The
    /// list is sorted by that timestamp, newest first. Malformed JSON
    /// throws.</summary>
    public static IReadOnlyList<CachedOrderRef> ParseOrderRefs(string raw)
    {
        var obj = Lenient.ParseObject(raw);
        var list = new List<CachedOrderRef>();
        foreach (var (key, value) in obj)
        {
            // Non-object values are skipped, so scalar keys in the aggregate never become refs.
            if (value is not JsonObject child) continue;
            var o = OrderCacheEntry.Parse(child);
            // The ref keeps the raw key; the order number is parsed separately and 0 marks an
            // unparseable one.
            list.Add(new CachedOrderRef(
                OrderId: key,
                LocationId: o.LocationId ?? "",
                OrderNumber: int.TryParse(o.OrderNumber, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : 0,
                Status: o.Status ?? "new",
                Source: o.Source,
                TotalPrice: o.TotalPrice,
                UpdatedAt: o.UpdatedAt ?? o.SessionStart,
                OrderType: o.OrderType?.Trim() is { Length: > 0 } t ? t : null,
                Custody: CourierLifecycle.ValidCustody(o.Status, o.CourierCustody)));
        }
        // Ordinal string order matches time order only for timestamps of one fixed-width format;
        // refs with no timestamp sort last.
        return list.OrderByDescending(r => r.UpdatedAt ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>Fetch and parse the latest aggregate order data through the
    /// coherence engine.</summary>
    public async Task<IReadOnlyList<CachedOrderRef>> FetchCacheRefsAsync(CancellationToken ct = default)
    {
        var raw = await _live.FetchAggregateTextAsync(ct)
            .ConfigureAwait(false);
        return ParseOrderRefs(raw);
    }

    /// <summary>The cache-only peek: the held aggregate text parsed into refs,
    /// with no network call. Returns null when nothing is held or the text
    /// cannot be parsed.</summary>
    public async Task<IReadOnlyList<CachedOrderRef>?> PeekCacheRefsAsync(CancellationToken ct = default)
    {
        // The age half of the peeked pair is ignored here; any held text is used.
        if (await _live.PeekAggregateTextAgedAsync(ct).ConfigureAwait(false) is not { } peeked)
            return null;
        // Only JsonException is caught; other failures still reach the caller.
        try { return ParseOrderRefs(peeked.Item1); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Both parts are upper-cased, so "shop1" and "order-a" give "SHOP1/ORDER-A.order.json"; stored
    /// keys must use that case.
    /// </summary>
    private static string OrderKey(string domainFolder, string orderId) =>
        $"{domainFolder.ToUpperInvariant()}/{orderId.ToUpperInvariant()}.order.json";

    /// <summary>Fetch order details (customer, items and notes) from the
    /// public orders base of the brand, at
    /// `{DOMAINFOLDER}/{ORDERID}.order.json`.</summary>
    public async Task<OrderFile> FetchOrderDetailsAsync(
        string domainFolder, string orderId, CancellationToken ct = default)
    {
        var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
        var raw = await _s3.GetPublicAsync(
                $"{brand.OrdersPublicBase}/{OrderKey(domainFolder, orderId)}", ct)
            .ConfigureAwait(false);
        return OrderFile.Parse(raw);
    }

    /// <summary>The cache-only peek of order details, with no network call.
    /// Returns null when nothing is held or the text cannot be parsed.</summary>
    public async Task<OrderFile?> PeekOrderDetailsAsync(
        string domainFolder, string orderId, CancellationToken ct = default)
    {
        var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
        // Reads only a stored copy; nothing here falls back to the network when it is absent.
        var raw = _s3.PeekPublic($"{brand.OrdersPublicBase}/{OrderKey(domainFolder, orderId)}");
        if (raw is null) return null;
        // A held copy that no longer parses is treated as missing rather than thrown.
        try { return OrderFile.Parse(raw); }
        catch (JsonException) { return null; }
    }
}
