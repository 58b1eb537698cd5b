using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

/// <summary>
/// Per-render read of <see cref="OrdersMonitorController"/>. Pure: hosts read it and render, every
/// transition goes through the monitor.
/// </summary>
public sealed record OrdersUi
{
    /// <summary>True until the first fetch settles.</summary>
    public bool Loading { get; init; } = true;

    /// <summary>Localized error from the last fetch, or null.</summary>
    public string? Error { get; init; }

    /// <summary>Last-good order list.</summary>
    public IReadOnlyList<OrderSummary> Orders { get; init; } = [];

    /// <summary>Locations known to the tenant (group filter source).</summary>
    public IReadOnlyList<LocationInfo> Locations { get; init; } = [];

    /// <summary>Current location filter (the string sent as the REST query).</summary>
    public string? LocationFilter { get; init; }

    /// <summary>Current status filter (the string sent as the REST query).</summary>
    public string? StatusFilter { get; init; }

    /// <summary>Statuses shown on the board; null shows every status.</summary>
    public IReadOnlyList<string>? PresetStatusFilter { get; init; }

    /// <summary>Ids of the highlighted orders.</summary>
    public IReadOnlySet<string> HighlightedOrders { get; init; } = new HashSet<string>();

    /// <summary>Ids of the waiter calls already acknowledged.</summary>
    public IReadOnlySet<string> AcknowledgedWaiterCalls { get; init; } = new HashSet<string>();

    /// <summary>Menu names used to label order items.</summary>
    public MenuNames MenuNames { get; init; } = MenuNames.Empty;

    /// <summary>When set, only the current waiter's orders are visible.</summary>
    public bool MineOnly { get; init; }

    /// <summary>The current waiter's id, or null.</summary>
    public string? MySub { get; init; }

    /// <summary>Table QR codes assigned to the current waiter.</summary>
    public IReadOnlySet<string> MyTableCodeIds { get; init; } = new HashSet<string>();

    /// <summary>Open waiter calls by id.</summary>
    public IReadOnlyDictionary<string, WaiterCallInfo> WaiterCalls { get; init; } = new Dictionary<string, WaiterCallInfo>();

    public bool PollingMode { get; init; }

    public long? SyncedAtMs { get; init; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an order counts as mine when the waiter id matches or
    /// its table code is assigned to the current waiter; with MySub null only the table code can
    /// match.
    /// </summary>
    public bool IsMine(OrderSummary o)=> MySub != null && o.WaiterSub == MySub|| o.QrCode != null && MyTableCodeIds.Contains(o.QrCode);

    /// <summary>
    /// Orders passing the preset status filter and the mine-only switch, paid orders last.
    /// </summary>
    public IReadOnlyList<OrderSummary> VisibleOrders=> [..Orders.Where(o=>{var status=OrderStatuses.Normalize(o.Status);return status!="superseded"&&PresetStatusFilter?.Contains(status)!=false&&(!MineOnly||IsMine(o));}).OrderBy(o=>o.Status=="paid"?1:0)];

    /// <summary>
    /// Applies a fetch outcome: on error the last-good orders stay and the error text is set.
    /// </summary>
    public OrdersUi AfterFetch(IReadOnlyList<OrderSummary>? orders, Exception? error, IReadOnlyList<LocationInfo>? locations, Func<IReadOnlyList<OrderSummary>, IReadOnlyList<OrderSummary>> presented, Func<Exception, string> errorText)
    {
        // A null list with no exception is also treated as failed; errorText then receives a plain
        // InvalidOperationException.
        if(error!=null||orders==null)
        {
            // Orders and Locations are left untouched, so the board keeps showing the last good
            // data next to the error.
            return this with {Loading = false,Error = errorText(error??new InvalidOperationException())};
        }
        return this with {Loading = false, Orders = presented(orders), Locations = locations ?? Locations, Error = null};
    }
}
