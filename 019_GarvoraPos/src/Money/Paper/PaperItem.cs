using Garvora.Orders.Bill;
using Garvora.Print;

namespace Garvora.Pos.Money.Paper;

/// <summary>One priced row in a paper document.</summary>
public sealed record PaperItem(string Name, string Price = "", double? Qty = null, string? Second = null);

/// <summary>A labelled total row.</summary>
public sealed record PaperTotal(string Label, string Value, bool Bold = false, bool Big = false);
