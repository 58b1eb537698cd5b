using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

/// <summary>A scan code for the printed check: <see cref="Data"/> is the encoded order key;
/// <see cref="Caption"/> is the little line under it.</summary>
public sealed record BillCodeLine(string Data, string? Caption = null)
{
    /// <summary>Build from one store's settings; null when turned off or when the order
    /// can't be encoded, so the trailer docs add nothing.</summary>
    public static BillCodeLine? Of(bool enabled, string orderId, string caption)
    {
        string? data;
        // The order is encoded only when the setting is enabled. A null encoding gives a null
        // line.
        return enabled && (data = BillScanCode.Encode(orderId)) is not null ? new BillCodeLine(data, caption) : null;
    }
}
