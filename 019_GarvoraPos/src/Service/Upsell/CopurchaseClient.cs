/*
 * Fetches each domain's copurchase graph from a CDN address through the storage service, parses
 * it, and keeps successful results in memory so later checkouts skip the network. When a download
 * is already running for that prefix, failed within the backoff window, or fails now, callers get
 * the storage's stored copy or an empty map instead of an exception. The three collections are
 * guarded by locking `_cache`, and the download runs outside that lock. The same file maps a brand
 * locale to a translated upsell-strip title, falling back to English.
 */
using System.Text.Json;

namespace Garvora.Pos.Service.Upsell;

/// <summary>CDN copurchase graph client with an in-memory cache; Url is pure.</summary>
public sealed class CopurchaseClient(
    Garvora.Core.Storage.IS3Storing storage, Garvora.Core.Session.ISessionProviding sessions)
{
    /// <summary>
    /// Keys are the prefix exactly as passed, compared ordinally, so "abc" and "ABC" get separate
    /// entries even though Url sends both to the same address.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> _cache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Prefixes with a download in flight. LoadAsync adds to it under the lock and its finally
    /// block removes the entry, so it is cleared on success, failure and cancellation alike.
    /// </summary>
    private readonly HashSet<string> _loading = new(StringComparer.Ordinal);
    /// <summary>Per-prefix last network failure. Without this the backoff never arms, so
    /// every checkout would issue a doomed GET for a missing graph.</summary>
    private readonly Dictionary<string, DateTimeOffset> _failedAt = new(StringComparer.Ordinal);

    /// <summary>
    /// For example, a failure at 12:00 makes LoadAsync skip the network for that prefix until
    /// 12:10.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>`{CdnBase}/{DOMAIN}/copurchase.json` — DomainPrefix uppercased.</summary>
    public static string Url(string cdnBase, string domainPrefix) =>
        cdnBase.TrimEnd('/') + "/" + domainPrefix.ToUpperInvariant() + "/copurchase.json";

    /// <summary>Cached only (memory, then the storage's stored copy) — the offline path.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? Peek(string domainPrefix)
    {
        // Only LoadAsync fills `_cache`, so a miss here re-reads and re-parses the stored copy on
        // every call.
        lock (_cache) { if (_cache.TryGetValue(domainPrefix, out var hit)) return hit; }
        var text = storage.PeekPublic(Url(sessions.Brand.CdnBase, domainPrefix));
        // A null from the storage means no offline copy is available, and the caller gets null
        // rather than an empty map.
        return text is null ? null : PosUpsell.ParseCopurchase(text);
    }

    /// <summary>Cached → return. Within the backoff after a failure, or while another load
    /// of the same prefix is running, return the cached snapshot. Otherwise download.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> LoadAsync(
        string domainPrefix, CancellationToken ct = default)
    {
        lock (_cache)
        {
            // Cached graphs have no expiry in this class, so a prefix is downloaded at most once
            // after its first success.
            if (_cache.TryGetValue(domainPrefix, out var hit)) return hit;
            // Negative cache — without this, every checkout re-downloads the missing graph.
            if (_failedAt.TryGetValue(domainPrefix, out var failed)
                && DateTimeOffset.UtcNow - failed < RetryAfter)
                return Peek(domainPrefix) ?? new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
            // Add returns false when the prefix is already loading, so a concurrent caller gets
            // the snapshot instead of starting a second GET.
            if (!_loading.Add(domainPrefix))
                return Peek(domainPrefix) ?? new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        // The lock is released before this point, so a slow download blocks neither other prefixes
        // nor Peek callers.
        try
        {
            var text = await storage.GetPublicAsync(Url(sessions.Brand.CdnBase, domainPrefix), ct)
                .ConfigureAwait(false);
            var graph = PosUpsell.ParseCopurchase(text);
            // `_failedAt` is not cleared here, but the cache check above returns first, so an old
            // failure time is never consulted again.
            lock (_cache) _cache[domainPrefix] = graph;
            return graph;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it propagates to the caller without
            // arming the backoff.
            lock (_cache) _failedAt[domainPrefix] = DateTimeOffset.UtcNow;
            return Peek(domainPrefix) ?? new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        finally { lock (_cache) _loading.Remove(domainPrefix); }
    }
}

/// <summary>The upsell strip's fixed strings.</summary>
public sealed record UpsellTexts
{
    public string Title { get; init; } = "Suggest with this:";
    /// <summary>
    /// En must be declared before ByLocale because static fields initialize in textual order, and
    /// the ["en"] entry would otherwise hold null.
    /// </summary>
    private static readonly UpsellTexts En = new();

    /// <summary>The suggested-category strip title per brand language.</summary>
    public static UpsellTexts ForLocale(string locale)
    {
        // For example, "pt-BR" and "pt_br" both reduce to "pt". A null or blank locale becomes "",
        // which has no entry and falls back to En.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps older language codes onto the keys used in the table below.
        lang = lang switch { "nb" => "no", "iw" => "he", "in" => "id", var other => other };
        return ByLocale.TryGetValue(lang, out var t) ? t : En;
    }
    private static readonly Dictionary<string, UpsellTexts> ByLocale =
        new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ab"] = new UpsellTexts { Title = "Ари иацны ишәыркәшар:" },
            ["ar"] = new UpsellTexts { Title = "اقترح مع هذا:" },
            ["az"] = new UpsellTexts { Title = "Bununla təklif et:" },
            ["bg"] = new UpsellTexts { Title = "Предложи към това:" },
            ["bn"] = new UpsellTexts { Title = "এর সাথে প্রস্তাব করুন:" },
            ["cs"] = new UpsellTexts { Title = "Nabídni k tomu:" },
            ["da"] = new UpsellTexts { Title = "Foreslå hertil:" },
            ["de"] = new UpsellTexts { Title = "Dazu anbieten:" },
            ["el"] = new UpsellTexts { Title = "Πρότεινε μαζί:" },
            ["es"] = new UpsellTexts { Title = "Sugiere con esto:" },
            ["fa"] = new UpsellTexts { Title = "همراه این پیشنهاد بده:" },
            ["fi"] = new UpsellTexts { Title = "Ehdota tähän:" },
            ["fr"] = new UpsellTexts { Title = "À proposer avec :" },
            ["he"] = new UpsellTexts { Title = "הצע יחד עם זה:" },
            ["hi"] = new UpsellTexts { Title = "इसके साथ सुझाएँ:" },
            ["hr"] = new UpsellTexts { Title = "Predloži uz ovo:" },
            ["hu"] = new UpsellTexts { Title = "Ajánld hozzá:" },
            ["hy"] = new UpsellTexts { Title = "Առաջարկիր սրա հետ՝" },
            ["id"] = new UpsellTexts { Title = "Tawarkan bersama ini:" },
            ["it"] = new UpsellTexts { Title = "Proponi con questo:" },
            ["ja"] = new UpsellTexts { Title = "一緒におすすめ：" },
            ["ka"] = new UpsellTexts { Title = "შესთავაზე ამასთან:" },
            ["kk"] = new UpsellTexts { Title = "Осымен ұсыныңыз:" },
            ["ko"] = new UpsellTexts { Title = "함께 추천:" },
            ["lt"] = new UpsellTexts { Title = "Pasiūlyk prie šito:" },
            ["mk"] = new UpsellTexts { Title = "Предложи со ова:" },
            ["ms"] = new UpsellTexts { Title = "Cadangkan bersama ini:" },
            ["mt"] = new UpsellTexts { Title = "Issuġġerixxi ma’ dan:" },
            ["nl"] = new UpsellTexts { Title = "Bied hierbij aan:" },
            ["no"] = new UpsellTexts { Title = "Foreslå i tillegg:" },
            ["pl"] = new UpsellTexts { Title = "Zaproponuj do tego:" },
            ["pt"] = new UpsellTexts { Title = "Sugira com isto:" },
            ["ro"] = new UpsellTexts { Title = "Sugerează cu acesta:" },
            ["ru"] = new UpsellTexts { Title = "Предложи к этому:" },
            ["sq"] = new UpsellTexts { Title = "Sugjero me këtë:" },
            ["sr"] = new UpsellTexts { Title = "Предложи уз ово:" },
            ["sv"] = new UpsellTexts { Title = "Föreslå till detta:" },
            ["th"] = new UpsellTexts { Title = "แนะนำคู่กัน:" },
            ["tr"] = new UpsellTexts { Title = "Bununla öner:" },
            ["uk"] = new UpsellTexts { Title = "Запропонуй до цього:" },
            ["ur"] = new UpsellTexts { Title = "اس کے ساتھ تجویز کریں:" },
            ["uz"] = new UpsellTexts { Title = "Shu bilan taklif qiling:" },
            ["vi"] = new UpsellTexts { Title = "Gợi ý kèm theo:" },
            ["zh"] = new UpsellTexts { Title = "搭配推荐：" },
        };
    /// <summary>
    /// Replaces every ordinal occurrence of "{name}", for example Fill("{n} items", "n", "3") gives
    /// "3 items". The input is returned unchanged when the placeholder is absent.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
