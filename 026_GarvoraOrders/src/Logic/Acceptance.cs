namespace Garvora.Orders.Logic;

// ─────────────────────────────────────────────────────────────────────────────
// The data the channel-aware order-acceptance rules (spec §5) work on. Whether
// a staff member sees an incoming order, and whether they may accept it, is
// decided from these facts.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>One staff member as the acceptance rules see them.
/// <c>Locations</c> drives the §8.3 dispatch station, <c>AcceptingNow</c> the
/// §7.3 expediter cue.</summary>
public sealed record AcceptanceStaff
{
    /// <summary>
    /// Defaults to an empty string and is never null, unlike the optional fields below. Record
    /// equality compares Locations by reference, so two otherwise equal staff with separately built
    /// lists are not equal.
    /// </summary>
    public string Sub { get; init; } = "";
    public string? Name { get; init; }
    public string? App { get; init; }
    public bool Owner { get; init; }
    public string? PositionId { get; init; }

    /// <summary>Named locations this staff member may act at (§8.3, §15).</summary>
    public IReadOnlyList<string> Locations { get; init; } = [];

    /// <summary>Holds at least one order right now (§7.3's HasOrders).</summary>
    public bool HasOrders { get; init; }

    /// <summary>Holds a cancel permission.</summary>
    public bool CanCancel { get; init; }

    /// <summary>
    /// OnBreak and AcceptingNow are independent flags; nothing here stops both being true.
    /// </summary>
    public bool OnBreak { get; init; }
    public bool AcceptingNow { get; init; }
}

/// <summary>The waiter an order is attributed to — a staff member OR a
/// consumer caller (§8.4), which is why this carries its own source.</summary>
public sealed record AcceptanceWaiter(string Sub, string? Name = null, string? Source = null);

/// <summary>
/// One order, as channel-aware acceptance attributes it.
/// </summary>
public sealed record AcceptanceOrder
{
    public string? Status { get; init; }
    /// <summary>
    /// Source, Channel and CreatedVia are separate nullable strings with no enforced relation.
    /// Source here is the order's own and may differ from Waiter.Source.
    /// </summary>
    public string? Source { get; init; }
    public string? Channel { get; init; }
    public string? CreatedVia { get; init; }
    public string? OrderType { get; init; }
    public string? QrCode { get; init; }
    public string? TableId { get; init; }
    public string? LocationId { get; init; }
    /// <summary>
    /// Times are held as strings; nothing here parses or validates them.
    /// </summary>
    public string? PlacedAt { get; init; }
    public string? AcceptedAt { get; init; }
    /// <summary>
    /// Independent of TableWaiter; nothing requires the two to share a Sub.
    /// </summary>
    public AcceptanceWaiter? Waiter { get; init; }

    /// <summary>The table's assigned staff member, or null.</summary>
    public AcceptanceStaff? TableWaiter { get; init; }
}

/// <summary>How an order relates to you: whether you may see it, whether you
/// may accept it, and why not. Plain <c>bool</c> + <c>string</c>, never
/// <c>bool?</c>.</summary>
/// <param name="Applies">The order's channel has §5 semantics.</param>
/// <param name="Channel">The order's channel.</param>
/// <param name="Stage">The acceptance stage the order is at (§4).</param>
/// <param name="Sees">You see the order on your list.</param>
/// <param name="Rings">It warrants the audible signal (§7.7).</param>
/// <param name="RingAt">The station's dispatch signal covers it (§8.3).</param>
/// <param name="CanAccept">You may press Accept.</param>
/// <param name="CanReject">You may reject.</param>
/// <param name="Reason">Why you cannot act, or null.</param>
/// <param name="RejectReason">Why you cannot reject, or null.</param>
public sealed record AcceptanceVerdict(
    bool Applies,
    string? Channel,
    string? Stage,
    bool Sees,
    bool Rings,
    string? RingAt,
    bool CanAccept,
    bool CanReject,
    string? Reason,
    string? RejectReason);
