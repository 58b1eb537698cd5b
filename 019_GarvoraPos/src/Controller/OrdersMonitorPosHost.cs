/*
 * Exposes an OrdersMonitorController to the POS UI through IPosOrdersHost by forwarding each
 * member to the controller, its repositories or its string table. The constructor has one side
 * effect: it wraps the controller's shared action sink with PosWriteGate.Guard. Because that sink
 * belongs to the controller, the guard applies to every caller of ctl.Actions after construction,
 * not only to calls made through this host.
 */
using Garvora.Core.Models;
using Garvora.Auth.Canon;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Controller;

/// <summary>
/// POS host adapter for the shared Orders monitor state, exposed to the POS
/// UI through a narrow interface.
/// </summary>
public sealed class OrdersMonitorPosHost : IPosOrdersHost
{
    private readonly OrdersMonitorController ctl;
    /// <summary>
    /// The controller is not null-checked, so a null controller fails on the sink access in this
    /// constructor.
    /// </summary>
    public OrdersMonitorPosHost(OrdersMonitorController ctl)
    {
        this.ctl = ctl;
        // The inherited action runner must cross the same definitive
        // authority point as every POS-local mutation entry.
        ctl.Actions.Sink = PosWriteGate.Guard(ctl.Actions.Sink);
    }

    public OrdersUi Orders => ctl.Orders;
    public void PatchLocations(System.Func<LocationInfo, LocationInfo> fix) => ctl.PatchLocations(fix);
    /// <summary>
    /// Read from ctl.Detail on each access, so it follows whichever order the detail view currently
    /// holds.
    /// </summary>
    public OrderFile DetailOrder => ctl.Detail.Order;
    public OrderActionsRepository Actions => ctl.Actions;

    public string OrderFolder(string locationId) => ctl.OrderFolder(locationId);

    /// <summary>
    /// Order fetches bypass the controller and go straight to its OrdersRepository.
    /// </summary>
    public Task<OrderFile> FetchOrderDetailsAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
        => ctl.OrdersRepository.FetchOrderDetailsAsync(domainFolder, orderId, ct);

    public Task<JsonObject> FetchOrderCanonAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
        => ctl.OrdersRepository.FetchOrderCanonAsync(domainFolder, orderId, ct);

     /// <summary>
     /// This is synchronous, unlike the fetch methods, and returns whatever the repository can give
     /// without awaiting.
     /// </summary>
     public OrderFile PeekOrderDetails(string domainFolder, string orderId)
        => ctl.OrdersRepository.PeekOrderDetails(domainFolder, orderId);

     public Task<bool> EnsureWriterTrustAsync() => ctl.EnsureWriterTrustAsync();

     public Task RefreshAsync() => ctl.RefreshAsync();

     public Task RunOrderActionAsync(OrderSummary o, string newStatus, bool closeOnSuccess,
        System.Func<Task<(SignalResult Canon, string? Guard)>> block,
        System.Action<CanonOutcome>? onCanon = null,
        System.Action<string>? onNotSent = null)
        => ctl.RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent);

     public void ShowFlash(string text) => ctl.ShowFlash(text);

     public void ApplyRemoteAppend(string orderId, OrderItem item) => ctl.ApplyRemoteAppend(orderId, item);
     public void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus)
        => ctl.ApplyRemoteStatusChange(orderId, lineId, workflowStatus);

    /// <summary>
    /// Both texts are looked up by key in ctl.Strings on every read.
    /// </summary>
    public string NoStaffAccessText => ctl.Strings["NoStaffAccess"];
    public string FlashMarkedPaidText => ctl.Strings["FlashMarkedPaid"];
}
