namespace Garvora.Orders.Logic;

/// <summary>
/// A one-shot per-line Served mark: the order and line it targets, the ready count the
/// order showed when the mark was intended, and the unix-ms instant it expires at.
/// The mark is UI-local — the server lifecycle is the source of truth.
/// </summary>
public sealed record ServedMark(string OrderId, string ItemId, int BaselineReady, long ExpiresAt);
