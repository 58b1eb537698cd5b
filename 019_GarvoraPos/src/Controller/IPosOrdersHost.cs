/*
 * Declares what a host shell must expose to an orders controller: order state and actions, folder
 * lookup, fetching an order's parsed details or raw canon JSON, running status changes, and
 * applying remote updates and flash text.
 */
using Garvora.Orders;
using Garvora.Orders.Signals;
using Garvora.Orders.State;

namespace Garvora.Pos.Controller;

/// <summary>
/// The shell contract OrdersController drives.
/// </summary>
public interface IPosOrdersHost
{
    OrdersUi Orders { get; }
    void PatchLocations(Func<Garvora.Core.Models.LocationInfo, Garvora.Core.Models.LocationInfo> fix);
    Garvora.Core.Models.OrderFile? DetailOrder { get; }
    OrderActionsRepository Actions { get; }
    string OrderFolder(string locationId);
    Task<Garvora.Core.Models.OrderFile?> FetchOrderDetailsAsync(string domainFolder, string orderId, CancellationToken ct = default);
    /// Fetches the canon document of one order as a raw JSON object — not
    /// parsed into OrderFile (unlike FetchOrderDetailsAsync).
    Task<System.Text.Json.Nodes.JsonObject?> FetchOrderCanonAsync(string domainFolder, string orderId, CancellationToken ct = default);
    Task<bool> EnsureWriterTrustAsync();
    Task RefreshAsync();
    /// <summary>
    /// Takes the order, its target status and whether to close on success; block yields the canon
    /// signal result plus an optional guard string, and both callbacks default to null.
    /// </summary>
    Task RunOrderActionAsync(Garvora.Core.Models.OrderSummary o, string newStatus, bool closeOnSuccess, Func<Task<(Garvora.Core.Models.SignalResult Canon, string? Guard)>> block,
        Action<Garvora.Auth.Canon.CanonOutcome>? onCanon = null, Action<string>? onNotSent = null);
    void ShowFlash(string text);
    void ApplyRemoteAppend(string orderId, Garvora.Core.Models.OrderItem item);
    void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus);
    string NoStaffAccessText { get; }
    string FlashMarkedPaidText { get; }

    /// <summary>
    /// A default interface implementation, so any host that doesn't override it returns null and
    /// callers must handle null.
    /// </summary>
    public Garvora.Core.Models.OrderFile? PeekOrderDetails(string domainFolder, string orderId) => null;
}
