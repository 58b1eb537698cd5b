using System.Text.RegularExpressions;

namespace Garvora.Business.Common;

/// <summary>Tapped-notification parse and routing. A link without a kind and an id, an unknown kind or a malformed id yields null.</summary>
public static partial class BusinessDeepLink
{
    public const string Scheme = "cenalybusiness";

    public enum Kind { Counterparty, Order, Booking }

    /// <summary>A parsed link: the kind of record and its id.</summary>
    public sealed record Target(Kind Kind, string Id);

    /// <summary>Reads <c>scheme://kind/id</c>; query and fragment are dropped, anything else answers null.</summary>
    public static Target? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Trim();
        var sep = s.IndexOf("://", StringComparison.Ordinal);
        // The scheme must be non-empty and match exactly apart from case; a link with any other
        // scheme answers null.
        if (sep <= 0 || !s[..sep].Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        // A trailing query or fragment never enters the id.
        string rest = s[(sep + 3)..]; var cut = rest.IndexOfAny(['?', '#']); if (cut >= 0) rest = rest[..cut];
        var slash = rest.IndexOf('/');
        if (slash < 0) return null;
        string host = rest[..slash];
        // The kind is matched against the host case-insensitively.
        var kind = Enum.GetValues<Kind>().Cast<Kind?>().FirstOrDefault(k => Host(k!.Value).Equals(host, StringComparison.OrdinalIgnoreCase));
        if (kind is null) return null;
        string enc = rest[(slash + 1)..].Trim('/');
        // Only one path segment is allowed; "order/1/2" answers null, while outer slashes as in
        // "order/42/" are trimmed first.
        if (enc.Length == 0 || enc.Contains('/')) return null;
        string id; try { id = Uri.UnescapeDataString(enc); } catch (UriFormatException) { return null; }
        // The id is checked after unescaping, so an encoded character outside letters, digits and
        // ._:- is rejected.
        if (!IdRegex().IsMatch(id)) return null;
        return new Target(kind.Value, id);
    }

    /// <summary>Counterparties open on the web page; orders open in the app for no mode or the shop mode, else on the web; bookings open in the app for salons, else on the web.</summary>
    public static Route RouteTo(Target target, AdminMode? mode, string lang)
    {
        // The id is escaped again before it enters a web query string.
        string cp = Uri.EscapeDataString(target.Id);
        return target.Kind switch
        {
            Kind.Counterparty => new Route.Web("/" + lang + "/counterparties?cp=" + cp),
            Kind.Order => mode is null or AdminMode.Shop ? new Route.InApp(target) : new Route.Web("/" + lang + "/orders"),
            _ => mode == AdminMode.Salon ? new Route.InApp(target) : new Route.Web("/" + lang + "/appointments"),
        };
    }

    /// <summary>
    /// The private constructor keeps Web and InApp as the only kinds of Route.
    /// </summary>
    public abstract record Route { private Route() { } public sealed record Web(string Path) : Route; public sealed record InApp(Target Target) : Route; }

    [GeneratedRegex(@"^[A-Za-z0-9._:-]{1,128}$")]
    private static partial Regex IdRegex();

    private static string Host(Kind k) => k.ToString().ToLowerInvariant();
}

/// <summary>A dish flag: its code, icon, category, and a label in English, Russian and Georgian.</summary>
public sealed record DishFlag(string Code, string Icon, string Category, string En, string Ru, string Ka)
{
    /// <summary>The label for a language tag; any tag other than ru or ka gets English.</summary>
    public string Label(string locale) => locale.ToLowerInvariant() switch { "ru" => Ru, "ka" => Ka, _ => En };
}
