using System.Text.RegularExpressions;

namespace Garvora.Voice;

/// <summary>
/// What to do when the user selects an in-app link. Resolved by the hybrid coordinator
/// (<see cref="IAssistantNavigationExecutor"/> on Web/Desktop); the engine stays UI-agnostic.
/// </summary>
public enum AppLinkKind
{
    /// <summary>
    /// <c>app://page/&lt;key&gt;[?query]</c> — open a Web console page (<see cref="AppLinkTarget.Page"/> / <see cref="AppLinkTarget.Tab"/>).
    /// Domain-renamed routes (like <c>/locations</c>) are explicit; everything else
    /// maps 1:1 (<c>page/orders</c> → <c>/orders</c>). May carry whitelisted
    /// query params (e.g. <c>page/settings?set=social</c>) which the console applies
    /// as the initial view/tab.
    /// </summary>
    Page = 0,

    /// <summary>
    /// <c>app://location-settings/&lt;tab&gt;</c> — location settings (<c>/locations</c>) on a tab
    /// (e.g. loyalty program overview, bot). The executor opens the location settings dialog with that tab.
    /// </summary>
    LocationSettings = 1,

    /// <summary>
    /// <c>app://integration/&lt;id&gt;</c> — integrations page focused on one provider
    /// (<see cref="AppLinkTarget.IntegrationId"/>).
    /// </summary>
    Integration = 2
}

/// <summary>A single user-visible link extracted from an assistant answer or API payload.</summary>
public sealed record AnswerLinkItem(string Label, string Url);

/// <summary>
/// Resolved in-app link target parsed from an <c>app://</c> URL. The hybrid coordinator switches on
/// <see cref="Kind"/> to perform the navigation; the engine itself never originates one.
/// </summary>
public sealed record AppLinkTarget(
    AppLinkKind Kind,
    string Page,
    string? Tab = null,
    string? IntegrationId = null,
    IReadOnlyDictionary<string, string>? Query = null);

/// <summary>
/// Client-agnostic model, extraction and parsing of in-app (<c>app://</c>) links carried by a
/// voice answer: link markers, <see cref="VoiceConsultResult.Link"/> /
/// <see cref="VoiceConsultResult.Links"/> and <see cref="ClientUnsupportedInfo.Link"/>. Each client
/// renders and acts on the result its own way (buttons, web-console URLs, deep links).
/// </summary>
public static partial class AssistantLinks
{
    /// <summary>Scheme for in-app links carried by voice payloads (markers, <c>link</c>, <c>links</c>, unsupported <c>link</c>).</summary>
    public const string Scheme = "app://";

    /// <summary>
    /// Group 1 catches a leading "!" so image markers can be told apart. Labels are 1–120
    /// characters with no brackets or newlines, and targets are 1–300 characters with no
    /// parentheses or whitespace, so a marker never spans lines.
    /// </summary>
    [GeneratedRegex(@"(!?)\[([^\[\]\n]{1,120})\]\(([^()\s]{1,300})\)")]
    private static partial Regex MarkdownLinkRegex();

    [GeneratedRegex(@"^[a-z0-9-]{1,40}$")]
    private static partial Regex PageKeyRegex();

    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}$")]
    private static partial Regex IdRegex();

    /// <summary>
    /// Runs on the unescaped value, so "%20" decodes to a space and fails. Uppercase is allowed
    /// here, unlike route keys.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9._-]{1,64}$")]
    private static partial Regex QueryValRegex();

    /// <summary>
    /// Splits a free-form answer into renderable segments. Only well-formed, whitelisted
    /// <c>[label](app://…)</c> markers become <see cref="AnswerSegment.Link"/>;
    /// everything else (and malformed markers) stays as <see cref="AnswerSegment.Text"/>.
    /// </summary>
    public static IReadOnlyList<AnswerSegment> ParseSegments(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        var segments = new List<AnswerSegment>();
        var cursor = 0;
        foreach (Match match in MarkdownLinkRegex().Matches(text))
        {
            var isImage = match.Groups[1].Value == "!";
            var label = match.Groups[2].Value.Trim();
            var target = match.Groups[3].Value.Trim();

            // Reject `![..](app://..)` (no link semantics); leave the text as-is.
            // Only well-formed, whitelisted app:// markers become links.
            if (isImage || label.Length == 0 || ParseAppUrl(target) is null)
            {
                // The cursor does not move, so a rejected marker stays verbatim inside the next
                // Text segment.
                continue;
            }

            // Skips empty Text segments when a marker starts the answer or follows another marker
            // directly.
            if (match.Index > cursor)
            {
                segments.Add(new AnswerSegment.Text(text[cursor..match.Index]));
            }

            segments.Add(new AnswerSegment.Link(label, target));
            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
        {
            segments.Add(new AnswerSegment.Text(text[cursor..]));
        }

        return segments;
    }

    /// <summary>
    /// Returns the answer with every recognised in-app link marker replaced by its human label
    /// (no raw <c>app://…</c> in the output). For clients that have no link UI to render
    /// anyway — CLI, where the URL would otherwise be shown verbatim. Markers that are present but
    /// not whitelisted / not <c>app://</c> stay untouched (see <see cref="ParseSegments"/>).
    /// </summary>
    public static string StripMarkdownLinks(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var segments = ParseSegments(text);
        if (segments.Count == 0)
        {
            return text;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var segment in segments)
        {
            sb.Append(segment switch
            {
                AnswerSegment.Text t => t.Value,
                AnswerSegment.Link link => link.Label,
                _ => string.Empty
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collects distinct, valid in-app links from a voice result in display order: link markers
    /// found in <paramref name="answer"/>, then the result's <c>link</c>, then its <c>links</c>
    /// array (deduplicated by URL). Invalid links are omitted. Each client renders the result as
    /// buttons, numbered lines, etc.
    /// </summary>
    public static IReadOnlyList<AnswerLinkItem> CollectLinks(
        string? answer,
        VoiceConsultResult? consult,
        ClientUnsupportedInfo? unsupported)
    {
        // Deduplication compares the trimmed URL text ordinally, not the parsed target, so case
        // variants of one route can both appear.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<AnswerLinkItem>();

        // Markers go first so their written labels win. A later payload URL with the same text is
        // dropped, not relabelled.
        foreach (var segment in ParseSegments(answer))
        {
            if (segment is AnswerSegment.Link link)
            {
                AddLink(link.Label, link.Url, seen, list);
            }
        }

        if (consult is not null)
        {
            AddLink(null, consult.Link, seen, list);
            foreach (var url in consult.Links)
            {
                AddLink(null, url, seen, list);
            }
        }

        if (unsupported is not null && !string.IsNullOrWhiteSpace(unsupported.Link))
        {
            AddLink(null, unsupported.Link, seen, list);
        }

        return list;
    }

    private static void AddLink(
        string? label,
        string? url,
        HashSet<string> seen,
        List<AnswerLinkItem> list)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var trimmed = url.Trim();
        var target = ParseAppUrl(trimmed);
        if (target is null)
        {
            return;
        }

        // Only validated URLs reach the set. The first occurrence keeps its label.
        if (!seen.Add(trimmed))
        {
            return;
        }

        // Examples: location-settings/menu gives "locations (menu)", and page/settings?tab=x gives
        // "settings · x".
        var resolvedLabel = string.IsNullOrWhiteSpace(label)
            ? DefaultLinkLabel(target)
            : label.Trim();
        list.Add(new AnswerLinkItem(resolvedLabel, trimmed));
    }

    /// <summary>
    /// Parses an <c>app://</c> URL into a well-formed <see cref="AppLinkTarget"/>, or null when the
    /// URL is malformed / off-scheme / carries an un-whitelisted route.
    /// </summary>
    public static AppLinkTarget? ParseAppUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim();
        if (!trimmed.StartsWith(Scheme, StringComparison.Ordinal))
        {
            return null;
        }

        var rest = trimmed[Scheme.Length..];
        var queryIndex = rest.IndexOf('?');
        var path = queryIndex >= 0 ? rest[..queryIndex] : rest;
        // The query is split at the first '?' and filtered before the route is checked. It applies
        // to every host kind.
        var query = ParseQuery(queryIndex >= 0 ? rest[(queryIndex + 1)..] : null);

        var slash = path.IndexOf('/');
        if (slash <= 0 || slash >= path.Length - 1)
        {
            // host + route are both required; deep link must not collapse to host alone.
            return null;
        }

        var host = path[..slash].ToLowerInvariant();
        // A single trailing slash ("page/orders/") is tolerated, but nested routes ("page/a/b")
        // fail the per-host checks.
        var value = path[(slash + 1)..].TrimEnd('/');

        switch (host)
        {
            case "page":
                if (!PageKeyRegex().IsMatch(value))
                {
                    return null;
                }

                // A query "tab" is copied into Tab and also left in Query.
                query.TryGetValue("tab", out var pageTab);
                return new AppLinkTarget(AppLinkKind.Page, value, pageTab, Query: query.Count > 0 ? query : null);

            case "location-settings":
                var locTab = value.ToLowerInvariant();
                if (!LocationTabs.Contains(locTab))
                {
                    return null;
                }

                // Page is fixed to "locations", and the tab comes from the path, not the query.
                return new AppLinkTarget(AppLinkKind.LocationSettings, "locations", locTab, Query: query.Count > 0 ? query : null);

            case "integration":
                var integrationId = value.ToLowerInvariant();
                if (!IdRegex().IsMatch(integrationId))
                {
                    return null;
                }

                return new AppLinkTarget(AppLinkKind.Integration, "integrations", IntegrationId: integrationId, Query: query.Count > 0 ? query : null);

            default:
                return null;
        }
    }

    /// <summary>
    /// Query keys a voice link may set on a <c>page/</c> route.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedQueryKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "tab", "set", "view", "panel", "sub", "hl", "settings", "guests", "section", "cp"
    };

    private static readonly IReadOnlySet<string> LocationTabs = new HashSet<string>(StringComparer.Ordinal)
    {
        "general", "contacts", "marketing", "payments", "web", "hours", "menu", "delivery", "notifications"
    };

    private static Dictionary<string, string> ParseQuery(string? raw)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return dict;
        }

        // Pairs with no '=', an empty key or an empty value are skipped. For repeated keys the
        // last valid one wins. Keys are not unescaped and must match exactly.
        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0 || eq >= pair.Length - 1)
            {
                continue;
            }

            var key = pair[..eq].Trim();
            var val = Uri.UnescapeDataString(pair[(eq + 1)..].Trim());
            if (AllowedQueryKeys.Contains(key) && QueryValRegex().IsMatch(val))
            {
                dict[key] = val;
            }
        }

        return dict;
    }

    /// <summary>
    /// Builds a full web-console URL for the signed-in deployment.
    /// <c>appUrlOrPage</c> may be an <c>app://</c> deep link or a bare page route; domain-renamed
    /// pages map through <see cref="AppLinkTarget.Kind"/> (e.g. <see cref="AppLinkKind.LocationSettings"/>).
    /// </summary>
    public static string? BuildWebAdminUrl(string? adminWebBase, string? locale, string? appUrlOrPage, string? tab = null)
    {
        if (string.IsNullOrWhiteSpace(adminWebBase))
        {
            return null;
        }

        var baseUrl = adminWebBase.Trim().TrimEnd('/');
        // Only HTTPS bases are accepted, with the prefix compared case-insensitively. Trailing
        // slashes were removed above to avoid "//" in the path.
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var loc = NormalizeLocale(locale);
        string? pagePath;
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        string? integrationId = null;

        if (string.IsNullOrWhiteSpace(appUrlOrPage))
        {
            // A blank route falls back to the dashboard.
            pagePath = "dashboard";
        }
        else if (appUrlOrPage.Trim().StartsWith(Scheme, StringComparison.Ordinal))
        {
            var target = ParseAppUrl(appUrlOrPage);
            if (target is null)
            {
                return null;
            }

            pagePath = target.Page;
            integrationId = target.IntegrationId;
            if (target.Query is not null)
            {
                foreach (var kv in target.Query)
                {
                    merged[kv.Key] = kv.Value;
                }
            }

            // An explicit query "tab" overrides the target's Tab. For location settings that means
            // "?tab=" beats the path tab.
            if (!string.IsNullOrWhiteSpace(target.Tab) && !merged.ContainsKey("tab"))
            {
                merged["tab"] = target.Tab!;
            }
        }
        else
        {
            var rest = appUrlOrPage.Trim().TrimStart('/');
            var qIndex = rest.IndexOf('?');
            var route = qIndex >= 0 ? rest[..qIndex] : rest;
            if (!PageKeyRegex().IsMatch(route))
            {
                return null;
            }

            pagePath = route;
            if (qIndex >= 0)
            {
                foreach (var kv in ParseQuery(rest[(qIndex + 1)..]))
                {
                    merged[kv.Key] = kv.Value;
                }
            }
        }

        // The tab argument has the lowest priority and only fills "tab" when neither the link nor
        // its query set one.
        if (!string.IsNullOrWhiteSpace(tab) && QueryValRegex().IsMatch(tab) &&
            !merged.ContainsKey("tab"))
        {
            merged["tab"] = tab;
        }

        string pathAndQuery;
        // Integration links put the id in the path. The "integrations" page name is not used here.
        if (integrationId is not null)
        {
            pathAndQuery = $"{baseUrl}/{loc}/integrations/{integrationId}";
        }
        else
        {
            pathAndQuery = $"{baseUrl}/{loc}/{pagePath}";
        }

        if (merged.Count == 0)
        {
            return pathAndQuery;
        }

        var qs = string.Join("&", merged
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        return pathAndQuery + "?" + qs;
    }

    private static string NormalizeLocale(string? locale)
    {
        var code = (locale ?? "en").Split('-', '_')[0].Trim().ToLowerInvariant();
        // "pt_BR" becomes "pt". Null, empty, non-ASCII or over-long codes fall back to "en".
        return code.Length is >= 2 and <= 3 && code.All(char.IsAsciiLetterLower) ? code : "en";
    }

    private static string DefaultLinkLabel(AppLinkTarget target) => target.Kind switch
    {
        AppLinkKind.LocationSettings when target.Tab is not null => $"{target.Page} ({target.Tab})",
        AppLinkKind.Integration when target.IntegrationId is not null => target.IntegrationId,
        _ => string.IsNullOrWhiteSpace(target.Tab) ? target.Page : $"{target.Page} · {target.Tab}"
    };
}

/// <summary>
/// A single component of an assistant answer once <see cref="AssistantLinks.ParseSegments"/> has
/// run: either plain text or a labelled, whitelisted in-app link. Lets clients render links as
/// buttons instead of misreading them as multiple choices.
/// </summary>
public abstract record AnswerSegment
{
    /// <summary>
    /// The private constructor limits subtypes to the nested records, so Text and Link are the only
    /// cases.
    /// </summary>
    private AnswerSegment()
    {
    }

    /// <summary>Plain text passthrough.</summary>
    public sealed record Text(string Value) : AnswerSegment;

    /// <summary>A resolved in-app link: <paramref name="Label"/> for display, <paramref name="Url"/> the <c>app://</c> target.</summary>
    public sealed record Link(string Label, string Url) : AnswerSegment;
}
