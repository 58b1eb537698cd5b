namespace Garvora.Orders.Bill;

/// <summary>
/// The per-table QR URL model, in exactly one place: callers derive from
/// <see cref="DisplayUrl"/> / <see cref="Payload"/> here — never re-assemble
/// the URL shape inline.
/// </summary>
public static class TableQr
{
    /// <summary>"https://" + <c>codesHost</c> (trimmed, scheme stripped) + "/" + uppercased trimmed id.</summary>
    public static string DisplayUrl(string codesHost, string codeId)
    {
        var host = codesHost.Trim();
        // Only a lowercase scheme is stripped, because the comparison is ordinal.
        if (host.StartsWith("https://", StringComparison.Ordinal)) host = host[8..];
        else if (host.StartsWith("http://", StringComparison.Ordinal)) host = host[7..];
        // A trailing slash on the host is removed, so "codes.example/" and "codes.example" give
        // the same URL.
        return "https://" + host.TrimEnd('/') + "/" + codeId.Trim().ToUpperInvariant();
    }

    /// <summary>The QR payload — always the uppercased display URL.</summary>
    public static string Payload(string codesHost, string codeId) =>
        DisplayUrl(codesHost, codeId).ToUpperInvariant();
}

/// <summary>
/// The QR block bill prints carry: the display url, the QR payload and
/// whether online payment is on (<c>null</c> when unknown).
/// </summary>
public sealed record BillQrBlock(string DisplayUrl, string Payload, bool? OnlinePayment)
{
    /// <summary>The block for an order, or null when the QR stream does not apply.</summary>
    public static BillQrBlock? For(string? qrCode, string? orderType,
        IEnumerable<string> knownCodeIds, string codesHost, bool? onlinePayment)
    {
        if (string.IsNullOrWhiteSpace(qrCode)) return null;
        // Delivery and pickup orders never get a table QR block, whatever code they carry.
        if (orderType?.ToLowerInvariant() is "delivery" or "pickup") return null;
        // The code must match a known id ignoring case; unknown codes print no block.
        var hit = knownCodeIds.Any(id => string.Equals(id, qrCode, StringComparison.OrdinalIgnoreCase));
        if (!hit) return null;
        return new BillQrBlock(TableQr.DisplayUrl(codesHost, qrCode),
            TableQr.Payload(codesHost, qrCode), onlinePayment);
    }
}
