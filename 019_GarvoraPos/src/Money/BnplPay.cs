/*
 * Reads each provider's BNPL method list from a status JSON object and uses it both to pick which
 * offered QR providers support BNPL and to build deduplicated display labels for their methods.
 * The private Methods helper is what Providers and MethodNames share, while BillUrl separately
 * tags a bill link for BNPL payment.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

public static class BnplPay
{
    public const string CommandId = "bnplPay";
    public static IReadOnlyList<string> ProviderIds { get; } = ["stripe", "bog", "flitt"];

    /// <summary>
    /// Unknown method keys have no entry here and are shown under their raw key instead.
    /// </summary>
    static readonly Dictionary<string, string> MethodLabel = new(StringComparer.Ordinal)
    {
        ["klarna"]            = "Klarna",
        ["afterpay_clearpay"] = "Afterpay / Clearpay",
        ["affirm"]            = "Affirm",
        ["bog_loan"]          = "BOG განვადება",
        ["bnpl"]              = "BOG BNPL",
        ["tbc_installments"]  = "TBC განვადება",
    };

    // Keeps the QR providers in their order. Only an offered provider with a currently
    // enabled method counts.
    public static IReadOnlyList<string> Providers(IReadOnlyList<string> qrProviders, JsonObject statusResponse)
    {
        var qr = (qrProviders ?? Array.Empty<string>()).Where(id => ProviderIds.Contains(id) && Methods(statusResponse, id).Count > 0);
        return [.. qr];
    }

    public static IReadOnlyList<string> MethodNames(IReadOnlyList<string> providers, JsonObject statusResponse)
    {
        var names = new List<string>();
        foreach (var id in providers ?? Array.Empty<string>())
        foreach (var method in Methods(statusResponse, id))
        {
            var label = MethodLabel.TryGetValue(method, out var hit) ? hit : method;
            // Deduplicates by label rather than key, keeping first-seen order, so a method offered
            // by two providers is listed once.
            if (!names.Contains(label)) names.Add(label);
        }
        return names;
    }

    static List<string> Methods(JsonObject statusResponse, string id)
    {
        var methods = new List<string>();
        // Accepts either a wrapper holding a "providers" object or the provider map itself; a null
        // status yields no methods.
        if ((statusResponse?["providers"] ?? statusResponse) is JsonObject all
            && all[id]?["bnpl"]?["methods"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                // Non-string or blank entries are skipped.
                if (node is JsonValue v && v.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name))
                    methods.Add(name);
            }
        }
        return methods;
    }

    // Adds pm=bnpl to the query of the bill URL, before any fragment; a URL that already
    // carries it is returned unchanged.
    public static string BillUrl(string billUrl)
    {
        var u = billUrl ?? "";
        var hash = u.IndexOf('#');
        var path = hash >= 0 ? u[..hash] : u;
        var frag = hash >= 0 ? u[hash..] : "";
        if (Regex.IsMatch(path, "[?&]pm=bnpl(&|$)")) return u;
        // For example "/bill?id=7#top" becomes "/bill?id=7&pm=bnpl#top"; null input becomes
        // "?pm=bnpl".
        return $"{path}{(path.Contains('?') ? '&' : '?')}pm=bnpl{frag}";
    }
}
