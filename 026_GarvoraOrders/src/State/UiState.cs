using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

/// <summary>
/// Staff-UI state for the orders dashboard.
/// Presentation policy lives here, pure and host-tested.
/// </summary>
public sealed record OrdersUi {
    /// <summary>
    /// One shared empty instance serves as the default for every state, so no dictionary is
    /// allocated per copy. PendingAcceptance returns an empty list whenever Acceptance has no
    /// entries.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, AcceptanceVerdict> NoAcceptance =
        new Dictionary<string, AcceptanceVerdict>();

    /// <summary>
    /// Starts true. AfterFetch clears it on both success and failure.
    /// </summary>
    public bool Loading { get; init; } = true;
    /// <summary>
    /// A successful fetch clears this.
    /// </summary>
    public string? Error { get; init; }
    /// <summary>
    /// A successful fetch replaces this with the presented list and a failed one leaves it as it
    /// was. VisibleOrders sorts with a stable OrderBy, so the presented order holds within the
    /// unpaid and paid groups.
    /// </summary>
    public IReadOnlyList<OrderSummary> Orders { get; init; } = Array.Empty<OrderSummary>();
    public IReadOnlyList<OrderSummary> AwaitingAcceptance { get; init; } = Array.Empty<OrderSummary>();
    public IReadOnlyList<LocationInfo> Locations { get; init; } = Array.Empty<LocationInfo>();
    public string? LocationFilter { get; init; }
    public string? StatusFilter { get; init; }
    /// <summary>
    /// Null means no status restriction. Entries are compared with the normalized status, so they
    /// must be given in normalized form.
    /// </summary>
    public IReadOnlyList<string>? PresetStatusFilter { get; init; }
    public IReadOnlySet<string> HighlightedOrders { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> AcknowledgedWaiterCalls { get; init; } = new HashSet<string>();
    public MenuNames MenuNames { get; init; } = MenuNames.Empty;
    // "Приймають" on/off: only own orders are shown while it is on.
    public bool MineOnly { get; init; }
    /// <summary>
    /// While this is null no order matches by waiter sub, and IsMine relies only on table codes.
    /// </summary>
    public string? MySub { get; init; }
    // A staff device identifies as its own sub, so match Mine by the QR
    // codes on the logged-in staff's tables too (see IsMine).
    public IReadOnlySet<string> MyTableCodeIds { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, WaiterCallInfo> WaiterCalls { get; init; } = new Dictionary<string, WaiterCallInfo>();
    public bool PollingMode { get; init; }
    public long? SyncedAtMs { get; init; }
    /// <summary>
    /// An order with no entry here gets the default verdict from AcceptanceOf. PendingAcceptance
    /// lists only orders that have an entry whose CanAccept is true.
    /// </summary>
    public IReadOnlyDictionary<string, AcceptanceVerdict> Acceptance { get; init; } = NoAcceptance;
    public AcceptConflict? LastAcceptConflict { get; init; }

    /// <summary>Verdict for <paramref name="orderId"/>, the default verdict when absent.</summary>
    public AcceptanceVerdict AcceptanceOf(string orderId) =>
        Acceptance.GetValueOrDefault(orderId);

    /// <summary>The orders whose verdict allows accepting them.</summary>
    public IReadOnlyList<OrderSummary> PendingAcceptance => Acceptance.Count == 0
        ? Array.Empty<OrderSummary>()
        : [.. Orders!.Where(o => Acceptance.TryGetValue(o.OrderId, out var v) && v.CanAccept)];

    // A staff device's own sub names itself; the table code catches the
    // orders placed at the staff's tables.
    public bool IsMine(OrderSummary o) =>
        MySub is not null && o.WaiterSub == MySub ||
        (o.QrCode is not null && MyTableCodeIds!.Contains(o.QrCode));

    /// <summary>Grid rows after filters + "Приймають" mode: superseded orders
    /// dropped, paid orders last, own-orders-only excludes everything else.
    /// A preset status filter drops every other status (paid included).</summary>
    public IReadOnlyList<OrderSummary> VisibleOrders => Orders!
        .Where(o => OrderStatuses.Normalize(o.Status) != "superseded" &&
                    (PresetStatusFilter is null || PresetStatusFilter.Contains(OrderStatuses.Normalize(o.Status))) &&
                    (!MineOnly || IsMine(o)))
        .OrderBy(o => o.Status == "paid" ? 1 : 0)
        .ToList();

    /// <summary>Pure success/failure split of a load result.</summary>
    public OrdersUi AfterFetch(
        IReadOnlyList<OrderSummary>? orders,
        Exception? error,
        IReadOnlyList<LocationInfo>? locations,
        Func<IReadOnlyList<OrderSummary>, IReadOnlyList<OrderSummary>> presented,
        Func<Exception, string> errorText) =>
        error is null && orders is not null
            ? this with { Loading = false, Orders = presented(orders), Locations = locations ?? Locations, Error = null }
            : this with { Loading = false, Error = errorText(error ?? new InvalidOperationException()) };
}

/// <summary>Staff-UI state for the order-detail screen.</summary>
public sealed record DetailUi {
    public bool Loading { get; init; }
    public string? Error { get; init; }
    public OrderFile? Order { get; init; }
    public IReadOnlySet<string> PendingItemActions { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, ItemOverride> ItemOverrides { get; init; } = new Dictionary<string, ItemOverride>();
    public bool PendingOrderAction { get; init; }
    public string? Flash { get; init; }
    public PhoneOrdersFile? PhoneHistory { get; init; }
    public bool CloseRequested { get; init; }
    // "Виклик офіціанта": the reason a customer gave for calling the waiter.
    public string? WaiterCallReason { get; init; }
}
