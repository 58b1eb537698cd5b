/*
 * Decides how a dialled number is handed off and builds the matching URIs. Plan trims the number
 * and checks for an emergency first, then for the phone app. An emergency number gets bare digits.
 * Without the app, the trimmed number goes to the system dialer. Otherwise it builds an extras map
 * of cleaned caller context. PhoneUri turns that map into a `garvora-phone:call` URI, and TelUri
 * builds a `tel:` URI from digits. All members are static and share no mutable state.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Business.Phone;

// The line is either the native phone or the system dialer.

public static partial class PhoneHandoffPlan
{
    public const string Protocol = "garvora-phone";
    public const string PackageIdentityName = "SamplePublisher.GarvoraPhone";
    public const string PackageFamilyPrefix = "SamplePublisher.GarvoraPhone_";
    public const string StoreId = "YOUR_STORE_PRODUCT_ID";

    public const string ExtraNumber = "number";
    public const string ExtraDisplayName = "displayName";
    public const string ExtraOwnerId = "ownerId";
    public const string ExtraLocationId = "locationId";
    public const string ExtraSource = "source";
    public const string ExtraSourceRef = "sourceRef";
    public const string SourceBusiness = "business";

    public enum Route
    {
        /// <summary>garvora-phone: the app rings.</summary>
        Phone,
        /// <summary>The system dialer (`tel:`).</summary>
        SystemDialer,
        /// <summary>The one path that never needs an app.</summary>
        Emergency,
    }

    public sealed record CallPlan(
        Route Route,
        string Number,
        IReadOnlyDictionary<string, string> Extras);

    const int MaxText = 120;

    public static CallPlan? Plan(string number, string? displayName, string? ownerId,
        string? locationId, string? source, string? sourceRef, bool phoneInstalled,
        Func<string, bool?>? systemEmergency = null)
    {
        var n = number.Trim();
        if (n.Length == 0) return null;

        var absent = new Dictionary<string, string>();
        // The emergency check runs before the install check, so an emergency number yields
        // Route.Emergency with no extras even when the app is installed. With no callback, every
        // lookup falls through to EmergencyFallback.
        var emergency = EmergencyDigits(n, systemEmergency ?? (_ => null));
        if (emergency != null) return new CallPlan(Route.Emergency, emergency, absent);

        // Without the app, the trimmed number goes out unchanged and no caller context is carried.
        if (!phoneInstalled) return new CallPlan(Route.SystemDialer, n, absent);

        // The number is always present in the extras. Each optional field is added only when Text
        // leaves something non-empty.
        var extras = new Dictionary<string, string>(StringComparer.Ordinal) { [ExtraNumber] = n };
        if (Text(displayName) is { } d) extras[ExtraDisplayName] = d;
        if (Text(ownerId) is { } oi) extras[ExtraOwnerId] = oi;
        if (Text(locationId) is { } li) extras[ExtraLocationId] = li;
        if (Text(source) is { } so) extras[ExtraSource] = so;
        if (Text(sourceRef) is { } sr) extras[ExtraSourceRef] = sr;
        return new CallPlan(Route.Phone, n, extras);
    }

    /// <summary>112 / 911 / … -> bare digits, or null (not an emergency).</summary>
    public static string? EmergencyDigits(string raw, Func<string, bool?> systemEmergency)
    {
        var s = raw.Trim();
        if (s.StartsWith("tel:", StringComparison.Ordinal)) s = s[4..];
        // Only space, parentheses, hyphen and dot are removed. For example, "tel:(911)" becomes
        // "911", while "911-555-1234" becomes ten digits and fails the two-to-six digit pattern.
        s = new string(s.Where(c => c is not (' ' or '(' or ')' or '-' or '.')).ToArray());
        if (!ShortNumber().IsMatch(s)) return null;
        var digits = s.TrimStart('+');
        // A true or false answer from the system callback wins. Only null falls back to the fixed
        // set, so a callback returning false for "112" makes it non-emergency.
        return (systemEmergency(digits) ?? EmergencyFallback.Contains(digits)) ? digits : null;
    }

    /// <summary>The `garvora-phone:call` URI — alphabetical query so two
    /// implementations agree byte-for-byte.</summary>
    public static string PhoneUri(CallPlan plan)
    {
        var sb = new StringBuilder(Protocol).Append(":call");
        var first = true;
        // The ordinal key sort fixes the order. For example, number "+1 555" plus source
        // "business" gives "garvora-phone:call?number=%2B1%20555&source=business".
        foreach (var (k, v) in plan.Extras.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(k))
              .Append('=').Append(Uri.EscapeDataString(v));
            first = false;
        }
        return sb.ToString();
    }

    public static string? TelUri(string number)
    {
        var n = number.Trim();
        // Every character except ASCII digits is dropped, and only a leading plus is kept. For
        // example, " +44 (20) 7946 " becomes "tel:+44207946". Input with no digits yields null.
        var digits = new string(n.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return null;
        return "tel:" + (n.StartsWith('+') ? "+" : "") + digits;
    }

    public static readonly IReadOnlySet<string> EmergencyFallback =
        new HashSet<string> { "112", "911", "999", "000", "08", "110", "118", "119" };

    public static string StoreUri => "ms-windows-store://pdp/?ProductId=" + StoreId;
    public static string StoreWebUri => "https://apps.microsoft.com/detail/" + StoreId;

    /// <summary>
    /// The match is a case-insensitive prefix test, so any family name that starts with
    /// PackageFamilyPrefix counts.
    /// </summary>
    public static bool IsPhoneFamily(string? familyName)
        => familyName != null && familyName.StartsWith(PackageFamilyPrefix,
            StringComparison.OrdinalIgnoreCase);

    static string? Text(string? s)
    {
        if (s == null) return null;
        // The value is trimmed, control characters are removed, and it is cut to MaxText (120)
        // characters. A result that ends up empty returns null, so the key is left out.
        var t = new string(s.Trim().Where(c => !char.IsControl(c)).ToArray());
        if (t.Length > MaxText) t = t[..MaxText];
        return t.Length == 0 ? null : t;
    }

    [GeneratedRegex(@"^\+?[0-9]{2,6}$")]
    private static partial Regex ShortNumber();
}
