/*
 * Holds one immutable snapshot of an order detail view; since every property is init-only, a
 * change means creating a new copy with a with-expression.
 */
using System.Collections.Generic;
using Garvora.Core.Models;

namespace Garvora.Orders.State;

public sealed record DetailUi
{
    public bool Loading { get; init; }
    public string? Error { get; init; }
    public OrderFile? Order { get; init; }
    /// <summary>
    /// Both collections default to empty instances, so readers can look up keys without checking
    /// for null first.
    /// </summary>
    public IReadOnlySet<string> PendingItemActions { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, ItemOverride> ItemOverrides { get; init; } = new Dictionary<string, ItemOverride>();
    public bool PendingOrderAction { get; init; }
    public string? Flash { get; init; }
    public PhoneOrdersFile? PhoneHistory { get; init; }
    public bool CloseRequested { get; init; }
    public string? WaiterCallReason { get; init; }
}
