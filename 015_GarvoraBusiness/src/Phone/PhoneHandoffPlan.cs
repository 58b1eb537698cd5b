using System.Text.RegularExpressions;

namespace Garvora.Business.Phone;

/// <summary>
/// Where a POS number press goes, and the exact dial string it carries.
///
/// An emergency number takes the emergency route and an uninstalled Phone app leaves the
/// call to the system dialer, both with no extras. Otherwise the Phone app gets the number
/// and the optional context fields; text fields have control characters removed and are
/// capped at a fixed length, and an empty one is dropped.
/// </summary>
public static partial class PhoneHandoffPlan
{
    public const string Protocol = "garvora-phone";
    public const string PackageIdentityName = "SamplePublisher.GarvoraPhone";
    public const string PackageFamilyPrefix = "SamplePublisher.GarvoraPhone_";
    public const string StoreId = "YOUR_STORE_PRODUCT_ID";

    // Extras carried to the Phone app: the number and its display context.
    public const string ExtraNumber = "number";
    public const string ExtraDisplayName = "displayName";
    public const string ExtraOwnerId = "ownerId";
    public const string ExtraLocationId = "locationId";
    public const string ExtraSource = "source";
    public const string ExtraSourceRef = "sourceRef";
    public const string SourceBusiness = "business";

    const int MaxText = 120;

    /// The shape of an emergency number: an optional leading `+`, then 2-6 digits, so
    /// `911` `112` `+911` pass and a 10-digit `9111234567` does not.
    [GeneratedRegex("^\\+?[0-9]{2,6}$")]
    private static partial Regex ShortNumber();

    public static CallPlan Plan(string number, string? displayName, string? ownerId,
        string? locationId, string? source, string? sourceRef, bool phoneInstalled,
        Func<string, bool?>? systemEmergency = null)
    {
        var n = number.Trim();
        // A blank or whitespace-only number yields null, not a plan.
        if (n.Length == 0) return null!;
        var noExtras = new Dictionary<string, string>();

        // An emergency number takes the emergency route, ahead of the Phone app.
        var emergency = EmergencyDigits(n, systemEmergency ?? (_ => null));
        // This check runs before the install check, so an emergency number never reaches the Phone
        // app. The plan carries the stripped digits, not the text as typed.
        if (emergency is not null) return new(Route.Emergency, emergency, noExtras);
        // The system dialer gets the trimmed number as typed.
        if (!phoneInstalled) return new(Route.SystemDialer, n, noExtras);

        var extras = new Dictionary<string, string>(StringComparer.Ordinal) { [ExtraNumber] = n };
        if (Text(displayName) is { } dn) extras[ExtraDisplayName] = dn;
        if (Text(ownerId) is { } owner) extras[ExtraOwnerId] = owner;
        if (Text(locationId) is { } loc) extras[ExtraLocationId] = loc;
        if (Text(source) is { } src) extras[ExtraSource] = src;
        if (Text(sourceRef) is { } r) extras[ExtraSourceRef] = r;
        return new(Route.Phone, n, extras);
    }

    /// The digits to dial when `raw` names an emergency number, else null. A `tel:` prefix
    /// and spaces, parentheses, dashes and dots are ignored; the rest must have the short
    /// number shape. The OS verdict decides when it gives one, and the fallback set when it
    /// gives none.
    public static string? EmergencyDigits(string raw, Func<string, bool?> systemEmergency)
    {
        var t = raw.Trim();
        // Only a lowercase "tel:" is removed, because the comparison is ordinal.
        if (t.StartsWith("tel:", StringComparison.Ordinal)) t = t[4..];
        // "(911)" and "9-1-1" both become "911" here.
        t = new([.. t.Where(c => c is not (' ' or '(' or ')' or '-' or '.'))]);
        if (!ShortNumber().IsMatch(t)) return null;
        // The `+` is dropped only after the shape check, so "+911" is looked up and dialed as
        // "911".
        t = t.TrimStart('+');
        // `??` binds tighter than `?:`. An OS answer of false rejects even a number in the
        // fallback set, and only a null answer defers to it.
        return systemEmergency(t) ?? EmergencyFallback.Contains(t) ? t : null;
    }

    /// The Phone app's call URI, the extras in ordinal name order, names and values escaped.
    public static string PhoneUri(CallPlan plan)
    {
        var b = new System.Text.StringBuilder(Protocol).Append(":call");
        var first = true;
        // Sorting by name makes the same plan always give the same URI, with displayName ahead of
        // number.
        foreach (var (k, v) in plan.Extras.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            b.Append(first ? '?' : '&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
            first = false;
        }
        return b.ToString();
    }

    /// The OS dialer's tel: URI: the digits and any leading `+`, or null without digits.
    public static string? TelUri(string number)
    {
        var t = number.Trim();
        var d = new string([.. t.Where(char.IsAsciiDigit)]);
        // For "+1 (555) 010-0199" this gives "tel:+15550100199". A `+` counts only at the very
        // start.
        return d.Length == 0 ? null : "tel:" + (t.StartsWith('+') ? "+" : "") + d;
    }

    public static string StoreUri => "ms-windows-store://pdp/?ProductId=" + StoreId;
    public static string StoreWebUri => "https://apps.microsoft.com/detail/" + StoreId;

    /// <summary>
    /// A null family name gives false, and the prefix is matched ignoring case.
    /// </summary>
    public static bool IsPhoneFamily(string? familyName) =>
        familyName?.StartsWith(PackageFamilyPrefix, StringComparison.OrdinalIgnoreCase) == true;

    static string? Text(string? s)
    {
        if (s is null) return null;
        // Control characters are removed anywhere in the text, not just at the ends, so "a\nb"
        // becomes "ab".
        var t = new string([.. s.Trim().Where(c => !char.IsControl(c))]);
        // The cap applies after control characters are removed, keeping the first 120 characters.
        if (t.Length > MaxText) t = t[..MaxText];
        return t.Length == 0 ? null : t;
    }

    public sealed record CallPlan(Route Route, string Number, IReadOnlyDictionary<string, string> Extras);
    public enum Route { Phone, SystemDialer, Emergency }

    /// The emergency numbers that count when the OS gives no verdict.
    public static readonly IReadOnlySet<string> EmergencyFallback = new HashSet<string>
        { "112", "911", "999", "000", "08", "110", "118", "119" };
}
