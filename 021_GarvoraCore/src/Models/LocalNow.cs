using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// A client-reported wall clock: weekday, minutes and an optional date.
/// </summary>
public sealed record LocalNow(
    string Weekday,
    int Minutes,
    string? Date = null);

/// <summary>
/// A price change: the price and where it applies from.
/// </summary>
public sealed record PriceChange : WireModel
{
    /// <summary>
    /// Kept as raw text, not parsed into a date here.
    /// </summary>
    public string From { get; set; } = "";
    public double Price { get; set; }
}
