namespace Garvora.Orders.Bill;

/// <summary>
/// A printer the management points at, declared at the location: a directly
/// addressable printer, or a bridge (the bridge's own printer plus re-exposed
/// downstream printers).
/// </summary>
public sealed record LocationPrinter(
    string DeviceId,
    string BridgeId,
    string Name,
    string Source,
    string? Role = null,
    bool Offline = false)
{
    /// <summary>The stable per-printer target a routing reference resolves to.</summary>
    public PrinterTarget Target => new(DeviceId, BridgeId, Name);
}
