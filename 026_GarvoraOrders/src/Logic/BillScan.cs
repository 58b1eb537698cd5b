using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Logic;

/// <summary>
/// Codes a bill scan can carry.
/// <para>
/// • <b>Numeric</b> — ids of 7 to 40 characters from <c>0-9A-Z</c> become <c>77</c> + two digits
/// per character (its index in <c>0-9A-Z</c>) + a check digit.
/// </para>
/// <para>
/// • <b>Text</b> — any other id (letters, digits, <c>_</c> and <c>-</c>, up to 64) becomes
/// <c>o:</c> + the id verbatim.
/// </para>
/// <para>
/// A web link with a <c>bill</c> parameter is read as well.
/// </para>
/// </summary>
public static class BillScanCode
{
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public const string NumericPrefix = "77";
    public const string TextPrefix = "o:";
    private const int MinIdLen = 7;
    private const int MaxIdLen = 40;

    /// <summary>
    /// The length test uses the same bounds as decoding, so decoding accepts every encoded
    /// length.
    /// </summary>
    private static bool NumericEncodable(string id) =>
        id.Length >= MinIdLen && id.Length <= MaxIdLen && NumericIdRe.IsMatch(id);

    /// <summary>
    /// The code a quote encodes, or <c>null</c> when the order yields none. Numeric wherever the
    /// id qualifies — shorter to scan AND shorter to read aloud — else <c>o:</c>.
    /// </summary>
    public static string Encode(string orderId)
    {
        var id = (orderId ?? "").Trim();
        if (id.Length == 0) return null;
        if (NumericEncodable(id))
        {
            var sb = new StringBuilder(NumericPrefix);
            foreach (var c in id)
                sb.Append(Alphabet.IndexOf(c).ToString("00", System.Globalization.CultureInfo.InvariantCulture));

            var body = sb.ToString();
            return body + CheckDigit(body);
        }

        // Lowercase ids or ids with _ or - fall back to the text form; ids longer than 64 or with
        // other characters yield no code.
        if (!TextIdRe.IsMatch(id))
            return null;
        return TextPrefix + id;
    }

    /// <summary>A <c>77</c>-introduced all-digit body → id; <c>null</c> when it isn't one.</summary>
    private static string DecodeNumeric(string code)
    {
        if (code.Length == 0 || !code.All(c => c >= '0' && c <= '9') || !code.StartsWith(NumericPrefix, StringComparison.Ordinal))
            return null;
        // Prefix and check digit are excluded, leaving an even payload of 14 to 80 digits.
        var payloadLen = code.Length - NumericPrefix.Length - 1;
        if (payloadLen % 2 != 0 || payloadLen / 2 < MinIdLen || payloadLen / 2 > MaxIdLen)
            return null;
        var body = code[..^1];
        var check = code[^1];
        // A failed checksum rejects the scan rather than guessing an id.
        if (CheckDigit(body) != check) return null;
        var sb = new StringBuilder();
        for (var i = NumericPrefix.Length; i < body.Length; i += 2)
        {
            var idx = (body[i] - '0') * 10 + (body[i + 1] - '0');
            // Digit pairs 36 to 99 have no character and invalidate the whole code.
            if (idx >= Alphabet.Length) return null;
            sb.Append(Alphabet[idx]);
        }
        return sb.ToString();
    }

    private static char CheckDigit(string digits)
    {
        var sum = 0;
        var weight = 3;
        // Weights alternate 3,1 from the rightmost digit.
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            sum += (digits[i] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }
        // The outer modulo makes a sum already divisible by ten give '0' rather than ten.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static readonly Regex TextIdRe = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex NumericIdRe = new("^[0-9A-Z]+$", RegexOptions.CultureInvariant);

    /// <summary>Pull <c>bill</c> out of a web link's query string — a port of <c>extractBillParam</c>.</summary>
    private static string BillParam(string url)
    {
        var qIdx = url.IndexOf('?');
        var query = qIdx < 0 ? "" : url[(qIdx + 1)..];
        var hashIdx = query.IndexOf('#');
        // A fragment ends the query so it is never read as part of the value.
        if (hashIdx >= 0) query = query[..hashIdx];
        if (query.Length == 0) return null;
        foreach (var pair in query.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // Only the first bill parameter counts; a key with no '=' yields an empty value.
            if (Decode(eq < 0 ? pair : pair[..eq]) != "bill") continue;
            return Decode(eq < 0 ? "" : pair[(eq + 1)..]);
        }
        return null;
    }

    /// <summary>application/x-www-form-urlencoded decode — '+' is a space. Bad escapes yield the raw slice, as the Dart parse failure does.</summary>
    private static string Decode(string s)
    {
        try
        {
            return System.Uri.UnescapeDataString(s.Replace('+', ' '));
        }
        catch (System.UriFormatException)
        {
            return s;
        }
    }

    public static string Parse(string raw)
    {
        var payload = (raw ?? "").Trim();
        if (payload.Length == 0) return null;

        // Numeric codes are tried first; an all-digit text that fails the checksum cannot match
        // the other forms and returns null.
        var decoded = DecodeNumeric(payload);
        if (decoded != null) return decoded;

        // The prefix is matched case-insensitively, while the id after it keeps its case.
        if (payload.StartsWith(TextPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var id = payload[TextPrefix.Length..].Trim();
            return TextIdRe.IsMatch(id) ? id : null;
        }

        // A web link — the public bill link carries the id in its bill parameter.
        if ((payload.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             payload.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) &&
            (payload.Contains("?bill=", StringComparison.Ordinal) || payload.Contains("&bill=", StringComparison.Ordinal)))
        {
            var id = (BillParam(payload) ?? "").Trim();
            return TextIdRe.IsMatch(id) ? id : null;
        }
        return null;
    }

    /// <summary>
    /// The cashier's reading of a scanned id — a port of <c>billScanAction</c>, for the CALLER to
    /// word its snackbar. <para>"current" means the scanned bill is the very one in the cart — a
    /// no-op. "offer-merge" means a MERGEABLE bill is already open (not just the one on screen):
    /// switching there silently STRANDED it, so the caller asks. A HARD draft (sent to the kitchen
    /// or half-paid) yields "open" — the scanned bill still opens, but the caller merely PARKS the
    /// current one rather than losing it.</para>
    /// </summary>
    public static BillScanAction Action(string foundId, bool foundOpen, string currentId, bool currentMergeable)
    {
        if (foundId == null) return BillScanAction.NotFound;
        if (!foundOpen) return BillScanAction.Closed;
        // The same bill counts as current before mergeability is considered.
        if (currentId != null && currentId == foundId) return BillScanAction.Current;
        // Without a current bill, or when it is not mergeable, the scanned bill simply opens.
        if (currentId != null && currentMergeable) return BillScanAction.OfferMerge;
        return BillScanAction.Open;
    }

    /// <summary>
    /// The wire order to open — a port of <c>findOrderById</c>. Exact first, then the id
    /// case-folded (the keyboard-wedge CapsLock fallback).
    /// </summary>
    public static T Find<T>(IEnumerable<T> orders, string id, Func<T, string> idOf) where T : class
    {
        var list = orders as IReadOnlyList<T> ?? orders.ToList();
        return list.FirstOrDefault(o => idOf(o) == id) ??
               list.FirstOrDefault(o => string.Equals(idOf(o).ToLowerInvariant(), id.ToLowerInvariant(), StringComparison.Ordinal));
    }

    /// <summary>
    /// The KIND a bill row names — a port of <c>billKindFor</c>. An online channel, or a source
    /// that is not a staff one, makes it Online; otherwise the order type picks Delivery, Takeout
    /// or DineIn.
    /// </summary>
    public static OpenBillKind KindOf(string orderType, string source, string channel = null)
    {
        var c = (channel ?? "").Trim().ToLowerInvariant();
        var s = (source ?? "").Trim().ToLowerInvariant();
        // An unknown or empty-but-trimmed non-staff source counts as online even if the order type
        // is delivery.
        if (OnlineChannels.Contains(c) || !StaffSources.Contains(s)) return OpenBillKind.Online;
        return orderType switch
        {
            "delivery" => OpenBillKind.Delivery,
            "pickup" => OpenBillKind.Takeout,
            _ => OpenBillKind.DineIn,
        };
    }

    private static readonly HashSet<string> OnlineChannels = new() { "embed", "web", "pwa", "marketplace", "website", "online" };

    private static readonly HashSet<string> StaffSources = new()
    {
        "", "own", "pos", "evotor", "orders", "manual", "phone", "admin", "waiter", "kiosk", "table", "staff",
    };

    public static string Wire(OpenBillKind k) => k switch
    {
        OpenBillKind.Takeout => "takeout",
        OpenBillKind.Delivery => "delivery",
        OpenBillKind.Online => "online",
        _ => "dine-in",
    };

    public static string Wire(BillScanAction a) => a switch
    {
        BillScanAction.NotFound => "not-found",
        BillScanAction.Closed => "closed",
        BillScanAction.Current => "current",
        BillScanAction.OfferMerge => "offer-merge",
        _ => "open",
    };

    /// <summary>
    /// The scan panel's BADGE for a hit — a port of <c>billScanLabel</c>. Web bills carry the
    /// kitchen's rolling number as <c>orderNumber</c> (the same one on the paper chit): "#63",
    /// never a timestamp prefix, which rendered as an unreadable run of digits. No number yet (a
    /// fresh checkout the kitchen has not counted) falls back to the short id, so the panel never
    /// shows a bare "#".
    /// </summary>
    public static string Label(int? orderNumber, string orderId) =>
        orderNumber is > 0 ? $"#{orderNumber}" : orderId[..Math.Min(6, orderId.Length)];
}

public sealed record CourseHoldWait(int Course, int Minutes, bool Overdue);
