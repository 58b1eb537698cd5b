namespace Garvora.Pos.Service.OrderReady;

/// <summary>The queue board's config: whether it is on and whether delivery orders are shown. Immutable.</summary>
public sealed record PosQueueBoard(bool Enabled, bool IncludeDelivery);
