using System.Linq;

namespace Garvora.Orders.Taking;

/// <summary>
/// Immutable snapshot of one unfinished ticket; one file per owner and location, so a second save
/// for the same pair replaces the first.
/// </summary>
public sealed record TicketDraft
{
    public required string OwnerId { get; init; }
    public required string LocationId { get; init; }
    public string? TableId { get; init; }
    public string? TableName { get; init; }
    public string? TargetOrderId { get; init; }
    public int? TargetOrderNumber { get; init; }
    public IReadOnlyList<TicketLine> Lines { get; init; } = [];
    public string? OrderNotes { get; init; }
    /// <summary>
    /// Unix epoch milliseconds; TicketDrafts.IsStale and LatestAsync compare this value.
    /// </summary>
    public long SavedAtMs { get; init; }
    public int? Guests { get; init; }
    /// <summary>
    /// Hiçbir şey taşımıyor mu? Kalem, sipariş notu ve kişi sayısı yoksa taslak boştur.
    /// </summary>
    public bool IsEmpty() =>
        Lines.Count == 0 && string.IsNullOrWhiteSpace(OrderNotes) && Guests is null;

    /// <summary>Rozetteki adet — tartılan kalemler 1 sayılır, diğerleri miktarıyla.</summary>
    public int ItemCount() =>
        (int)System.Math.Ceiling(Lines.Sum(l => l.SoldByWeight ? 1 : l.Quantity));
}
