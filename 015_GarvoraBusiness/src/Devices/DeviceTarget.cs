namespace Garvora.Business.Devices;

/// <summary>
/// One of the three kinds of device a staff member can set up, with what differs between them:
/// the permissions they are offered and which of those start ON.
/// </summary>
public sealed record DeviceTarget(
    string Wire,
    IReadOnlyList<string> PermissionKeys,
    IReadOnlySet<string> DefaultOn)
{
    /// <summary>
    /// The orders monitor: viewing and managing orders are offered, and both start ON.
    /// </summary>
    public static readonly DeviceTarget OrdersMonitor = new(
        Wire: "orders-monitor",
        PermissionKeys: ["viewOrders", "manageOrders"],
        DefaultOn: new HashSet<string> { "viewOrders", "manageOrders" });

    /// <summary>"Изменение наличия" on by default: that is this device's whole job (Pages/USERS-AND-DEVICES.md §5).</summary>
    public static readonly DeviceTarget MenuManagement = new(
        Wire: "menu-management",
        PermissionKeys: ["changeAvailability", "manageStopStatus", "changePrice", "editMenu"],
        DefaultOn: new HashSet<string> { "changeAvailability", "manageStopStatus" });

    /// <summary>No permissions at all: the kitchen screen only ever reads the board (Pages/USERS-AND-DEVICES.md §5).</summary>
    public static readonly DeviceTarget KitchenDisplay = new(
        Wire: "kitchen-display",
        PermissionKeys: Array.Empty<string>(),
        DefaultOn: new HashSet<string>());

    /// <summary>The order the page's target list reads in.</summary>
    public static readonly IReadOnlyList<DeviceTarget> All =
        [OrdersMonitor, MenuManagement, KitchenDisplay];

    /// <summary>The target a wire target string names, or null.</summary>
    public static DeviceTarget? Of(string wire) =>
        All.FirstOrDefault(t => t.Wire == wire);
}
