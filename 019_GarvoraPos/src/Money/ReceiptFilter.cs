namespace Garvora.Pos.Money;

/// <summary>
/// Receipt-screen filter set. <c>Period = Custom</c> additionally requires
/// <see cref="From"/> and/or <see cref="To"/>; an open end is unbounded on that edge.
/// The extra filters cover the paid-with method, item and card tail, plus the table and
/// discount dimensions the screen tallies.
/// </summary>
public sealed record ReceiptFilter
{
    /// <summary>
    /// Free text ranked by MatchRank; whitespace alone does not count as a narrowing filter in
    /// Active.
    /// </summary>
    public string Query { get; init; } = "";
    public ReceiptPeriod Period { get; init; }
    /// <summary>
    /// Read only when Period is Custom; otherwise ignored even if set.
    /// </summary>
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }

    // ── Secondary filters (the collapsible "Filters" disclosure). ──

    /// <summary>Paid-with method (<c>cash</c> · <c>card</c> · another PayMode string); empty → any.</summary>
    public string Pay { get; init; } = "";

    /// <summary>Hall/table — matched with the receipt grid's own <c>TableMatches</c> rule.</summary>
    public string Table { get; init; } = "";

    /// <summary>Menu-item id, or ≥2 chars of its name ("what it matched").</summary>
    public string Item { get; init; } = "";

    /// <summary>Only sales that carry a discount (line-level or whole-order).</summary>
    public bool Discount { get; init; }

    /// <summary>Card tail — digits only, must end with it.</summary>
    public string Last4 { get; init; } = "";

    /// <summary>How many extra filters are on — the badge count beside "Filters".</summary>
    public int ExtraCount => (new[] { Pay, Table.Trim(), Item.Trim(), Last4.Trim() }).Count(s => s.Length > 0)
                             + (Discount ? 1 : 0);

    /// <summary>Whether anything at all narrows the list (drives the empty-state wording).</summary>
    public bool Active => !string.IsNullOrWhiteSpace(Query) || Period != ReceiptPeriod.All || ExtraCount > 0;
}
