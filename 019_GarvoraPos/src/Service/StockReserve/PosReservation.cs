namespace Garvora.Pos.Service.StockReserve;

/// <summary>
/// One item held at one counter for a named person. See PosReserveTransfer for the one extra stop when that counter does not
/// stock the item.
/// </summary>
public sealed record PosReservation
{
    public string Id { get; init; } = "";
    public string AtLocationId { get; init; } = "";
    public string AtLocationName { get; init; } = "";
    public string Sku { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string VariantId { get; init; } = "";
    public string ItemName { get; init; } = "";
    /// <summary>Units put aside.</summary>
    public double Qty { get; init; }
    public string CustomerName { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    public string Note { get; init; } = "";
    public string Until { get; init; } = "";
    public string ExpiresAt { get; init; } = "";
    public string FromLocationId { get; init; } = "";
    public string FromLocationName { get; init; } = "";
    public string ByName { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    /// <summary>
    /// This is null unless set when the record is built, even though the type is non-nullable.
    /// </summary>
    public PosReserveTransfer Transfer { get; init; } = null!;
}

/// <summary>
/// A held item's move between two counters before anyone collects it.
///
/// SentAt is its own field, NOT the request time: a transfer requested at 08:00 and shipped at 13:00 is still on its way
/// at 09:30.
/// </summary>
public sealed record PosReserveTransfer(
    string SourceLocationId,
    string SourceLocationName,
    string ToLocationId,
    string ToLocationName,
    string Status,
    string RequestedAt,
    string SentAt)
{
    /// <summary>
    /// Status is compared exactly and case-sensitively, so "Sent" or any unlisted status leaves
    /// both flags false. The two can never both be true.
    /// </summary>
    public bool Requested => Status == "requested";
    public bool Sent => Status == "sent";
}
