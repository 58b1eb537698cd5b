namespace Garvora.Print.Transport;

/// <summary>Single source of truth for the wire strings used in settings, DTOs,
/// and relay status JSON — keeps the three from drifting.</summary>
public static class TransportKindWire
{
    /// <summary>
    /// Any kind other than Tcp or BtSpp maps to "ble", so a newly added kind would silently be
    /// written as "ble".
    /// </summary>
    public static string Wire(this TransportKind k) => k switch
    {
        TransportKind.Tcp => "tcp",
        TransportKind.BtSpp => "bt",
        _ => "ble"
    };

    /// <summary>
    /// Matching is exact and case-sensitive; null, empty or unknown strings give null rather than a
    /// default kind.
    /// </summary>
    public static TransportKind? FromWire(string? s) => s switch
    {
        "tcp" => TransportKind.Tcp,
        "bt" => TransportKind.BtSpp,
        "ble" => TransportKind.Ble,
        _ => null
    };
}
