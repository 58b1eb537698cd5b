namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The data for one kitchen message slip, rendered through <c>KitchenMessage.Build</c>.
/// </summary>
public sealed record KitchenMessageSlip(string OrderNumber, string Text, KitchenMessageLabels Labels, string? StationName = null, string? TableName = null, string? FromName = null, string? At = null, int? Width = null, string? Codepage = null, KitchenPaperSettings? Paper = null);
