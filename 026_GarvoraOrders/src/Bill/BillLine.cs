using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

/// <summary>One batch line of a bill.</summary>
public sealed record BillLine(string LineId, string Name, string? Options, string? Note, double Quantity, bool SoldByWeight, double LineTotal)
{
    /// <summary>The line again in the guest's second receipt language; null when there is none.</summary>
    public string? Second { get; init; }
}
