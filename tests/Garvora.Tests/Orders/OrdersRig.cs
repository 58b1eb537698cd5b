/*
 * Shares one signed-in owner, its two buckets, an order pipeline and a hardware relay across the
 * orders tests. The constructor wires the relay and the bridge to each other, while everything
 * that needs the owner waits for InitializeAsync. The repository and API properties build a new
 * object on every read from the current owner and brand, so they can be used only after
 * initialisation. PlaceAsync writes an order and drains the pipeline, so callers get an order that
 * is already stored.
 */
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.HardwareBridge.Stub;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Orders;

/// <summary>
/// A signed-in owner (moto's Cognito and S3, the backend stand-in, through <see cref="AuthRig"/>), the order
/// pipeline stand-in over the brand's buckets, and the hardware relay joined to the bridge stand-in.
/// </summary>
public sealed class OrdersRig : IAsyncLifetime
{
    public const string Domain = "CAFE-NORD", LocationId = "loc-1";

    public AuthRig Auth { get; private set; } = null!;
    public AuthServices Owner { get; private set; } = null!;
    public BrandInfo Brand => Owner.Sessions.Brand;
    public OrderPipelineStub Pipeline { get; private set; } = null!;
    /// <summary>
    /// The bridge knows two printers, receipt_printer and kitchen-1, which are the names the
    /// printing tests assert against.
    /// </summary>
    public HardwareBridgeStub Bridge { get; } = new("receipt_printer", "kitchen-1");
    public WsHardwareRelay Relay { get; }

    public OrdersRig()
    {
        // The lambda captures relay before it is assigned. It runs only when a frame is sent, by
        // which time it sees the relay, and replies come back through relay.OnFrame.
        WsHardwareRelay relay = null!;
        relay = new WsHardwareRelay((frame, _) => Task.FromResult(Bridge.Receive(frame, relay.OnFrame)));
        Relay = relay;
    }

    public OrderActionsRepository Actions => new(Owner.Storage, () => Brand.OrdersBucket);

    /// <summary>
    /// The first delegate throws NotSupportedException if called, and the second always answers
    /// null.
    /// </summary>
    public OrdersRepository Orders => new(Owner.Storage, Owner.Sessions,
        _ => throw new NotSupportedException(), _ => Task.FromResult<(string, long)?>(null));

    /// <summary>
    /// A missing id token is sent as an empty string rather than null.
    /// </summary>
    public StaffApi Staff => new(Owner.Http, _ => Task.FromResult(Brand.ApiBase),
        async ct => await Owner.Sessions.CurrentIdTokenAsync(ct) ?? "");

    public async Task InitializeAsync()
    {
        // Order matters here. The owner must be signed in before its brand can name the buckets,
        // and the pipeline is built only after both buckets exist and the owner id is known.
        Auth = await AuthRig.StartAsync();
        Owner = await Auth.OwnerAsync();
        await Auth.CreateBucketAsync(Brand.OrdersBucket);
        await Auth.CreateBucketAsync(Brand.DataBucket);
        Pipeline = new OrderPipelineStub(Auth.Http(), new Uri("https://s3.amazonaws.com/"), Brand.OrdersBucket, Brand.DataBucket,
            (await Owner.Sessions.CurrentOwnerIdAsync())!, new Uri(Brand.ApiBase));
    }

    public async Task DisposeAsync() => await Auth.DisposeAsync();

    /// <summary>Places an order through the actions repository and lets the pipeline store it.</summary>
    public async Task<string> PlaceAsync(string status, params (string LineId, string Name, double Price, bool Held)[] lines)
    {
        // The id is ord- plus the first 8 hex characters of a fresh GUID, so each placed order is
        // distinct.
        var orderId = "ord-" + Guid.NewGuid().ToString("N")[..8];
        // Each line gets quantity 1, with item and total price both set to its price, and its
        // itemId is derived from its lineId.
        var items = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
        {
            ["lineId"] = l.LineId, ["itemId"] = "item-" + l.LineId, ["itemName"] = l.Name, ["quantity"] = 1,
            ["itemPrice"] = l.Price, ["totalPrice"] = l.Price, ["held"] = l.Held,
        }).ToArray());
        var created = await Actions.CreateOrderAsync(Domain, orderId, new JsonObject
        {
            ["orderNumber"] = 12, ["locationId"] = LocationId, ["status"] = status, ["currency"] = "USD",
            ["qrCode"] = "T1", ["qrCodeName"] = "Table 1", ["items"] = items,
        }, LocationId);
        // A failed create fails the test with the repository's error text. The drain then stores
        // the order before its id is returned.
        Assert.True(created.Success, created.Error);
        await Pipeline.DrainAsync();
        return orderId;
    }
}
