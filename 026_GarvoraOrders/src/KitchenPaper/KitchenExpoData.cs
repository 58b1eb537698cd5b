/*
 * Immutable records for an expo ticket: KitchenExpoLine pairs a ticket line with an optional
 * station and a held flag, and KitchenExpoData gathers those lines with the order's header values.
 */
namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Station and Held are optional, so new KitchenExpoLine(line) gives a null station and a line that
/// is not held.
/// </summary>
public sealed record KitchenExpoLine(KitchenTicketLine Line, string Station = null, bool Held = false);

public sealed record KitchenExpoData
{
    public string OrderNumber { get; init; } = "";
    public string OrderTypeLabel { get; init; }
    public string TableName { get; init; }
    public string TabName { get; init; }
    public string WaiterName { get; init; }
    public string PrintedAt { get; init; }
    public bool Rush { get; init; }
    public string OrderNote { get; init; }
    public IReadOnlyList<string> HandoffLines { get; init; }
    /// <summary>
    /// Lines defaults to an empty array, but HandoffLines and StationOrder stay null unless set.
    /// </summary>
    public IReadOnlyList<KitchenExpoLine> Lines { get; init; } = Array.Empty<KitchenExpoLine>();
    public IReadOnlyList<string> StationOrder { get; init; }
    public string Locale { get; init; }
    public int? Width { get; init; }
    public string Codepage { get; init; }
    public KitchenPaperSettings Paper { get; init; }
}
