using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Orders.Signals;
using Garvora.Orders.State;

namespace Garvora.Pos.Controller;

/// <summary>
/// The POS shell the orders controller reaches across its truth seam. A
/// narrow interface rather than a reference to the form: the controller owns
/// the orders state and the write/refresh flows, while the rendered grid,
/// settings, flash and page walk stay on the shell.
/// </summary>
public interface IPosOrdersHost {
    /// <summary>The single store of orders truth every port reads and settles.</summary>
    OrdersUi Orders { get; }

    /// <summary>Rewrite the shell's known locations through <paramref name="fix"/>.</summary>
    void PatchLocations(Func<LocationInfo, LocationInfo> fix);

    /// <summary>The order the bill is open on; read after awaits, so the freshest value.</summary>
    OrderFile DetailOrder { get; }

    /// <summary>Near-real-time truth about one submitted order, independent of its status.</summary>
    OrderActionsRepository Actions { get; }

    /// <summary>Domain folder of a location, resolved by the shell's registry.</summary>
    string OrderFolder(string locationId);

    /// <summary>Settled details of one order folder.</summary>
    Task<OrderFile> FetchOrderDetailsAsync(string domainFolder, string orderId, CancellationToken ct = default);

    /// <summary>The acknowledged canonical view of one order folder.</summary>
    Task<System.Text.Json.Nodes.JsonObject> FetchOrderCanonAsync(string domainFolder, string orderId, CancellationToken ct = default);

    /// <summary>Ensure the signed-in context is a writer trusted on this live DB.</summary>
    Task<bool> EnsureWriterTrustAsync();

    /// <summary>Reload the open ports after a completed write.</summary>
    Task RefreshAsync();

    /// <summary>One order's action pipeline: block, then status change and refresh.</summary>
    Task RunOrderActionAsync(
        OrderSummary o,
        string newStatus,
        bool closeOnSuccess,
        Func<Task<(SignalResult, string?)>> block,
        Action<CanonOutcome>? onCanon = null,
        Action<string>? onNotSent = null);

    /// <summary>Briefly announce a line on the orders page.</summary>
    void ShowFlash(string text);

    /// <summary>Apply a line another station added while the same bill is open.</summary>
    void ApplyRemoteAppend(string orderId, OrderItem item);

    /// <summary>Apply a kitchen line change another station made.</summary>
    void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus);

    /// <summary>Shown when the screen's rights cannot be proven.</summary>
    string NoStaffAccessText { get; }

    /// <summary>Shown after a debt repayment splits a bill's paid part off.</summary>
    string FlashMarkedPaidText { get; }
}
