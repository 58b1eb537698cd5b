using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

/// <summary>
/// The restaurant's table code and QR derivation.
/// </summary>
public static class TableQr
{
    /// <summary>
    /// Receipt URL as printed: the codes host (any scheme dropped, always <c>https://</c>)
    /// followed by the upper-cased table code.
    /// </summary>
    public static string DisplayUrl(string codesHost, string codeId)
    {
        // Only lowercase scheme prefixes are stripped; trailing slashes are trimmed so one '/'
        // separates host and code.
        var host = codesHost.Trim();
        if (host.StartsWith("https://", StringComparison.Ordinal)) host = host["https://".Length..];
        else if (host.StartsWith("http://", StringComparison.Ordinal)) host = host["http://".Length..];
        // Code " t12 " prints as "T12".
        return "https://" + host.TrimEnd('/') + "/" + codeId.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Scheme and host are upper-cased too, so payload and display URL differ only in case.
    /// </summary>
    public static string Payload(string codesHost, string codeId) => DisplayUrl(codesHost, codeId).ToUpperInvariant();
}

/// <summary>
/// The printed QR block: the URL beneath and the (all-caps) payload for the renderer,
/// with the online-payment flag riding along.
/// </summary>
public sealed record BillQrBlock(string DisplayUrl, string Payload, bool? OnlinePayment)
{
    /// The block for an order's table code; null when there is no code, the order is a
    /// delivery or pickup, or the code is not one we know.
    public static BillQrBlock? For(string? qrCode, string? orderType, IEnumerable<string> knownCodeIds, string codesHost, bool? onlinePayment)
    {
        if (string.IsNullOrWhiteSpace(qrCode)) return null;
        // Only a positively known non-dine-in type is excluded.
        var t = orderType?.ToLowerInvariant();
        if (t is "delivery" or "pickup") return null;
        // Code matching ignores case; the codes are enumerated again on every call.
        if (!knownCodeIds.Any(id => string.Equals(id, qrCode, StringComparison.OrdinalIgnoreCase))) return null;
        return new BillQrBlock(TableQr.DisplayUrl(codesHost, qrCode), TableQr.Payload(codesHost, qrCode), onlinePayment);
    }
}
