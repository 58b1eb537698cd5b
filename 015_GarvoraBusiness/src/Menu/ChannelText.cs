/*
 * Turns channel-editor wording keys into English, Russian or Georgian text, with the English table
 * backing any key a locale lacks. ForLocale picks one of three shared instances by locale prefix.
 * Every property reads its key through T, so a Russian or Georgian table with a gap still returns
 * the English words. ChannelName, Mode and Failure map enum values onto those properties, and Fill
 * puts values into templates such as PlatformPrice. Badge joins several labels into one line that
 * describes a ChannelSummary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Menu;

/// <summary>
/// The trilingual labels of the channel editor — each platform's own naming (Website and QR, Wolt, Glovo, Yandex Eda)
/// and the wording of the save errors. An unknown locale or a missing key falls back to English.
/// </summary>
public sealed class ChannelText
{
    /// <summary>Each platform's own name — Latin in every language but Russian for Yandex Eda.</summary>
    public string ChannelName(SalesChannel c) => c switch
    {
        SalesChannel.Web => Web,
        SalesChannel.Wolt => "Wolt",
        SalesChannel.Glovo => "Glovo",
        _ => this == Ru ? "Яндекс Еда" : "Yandex Eda",
    };

    /// <summary>
    /// Only Pickup yields the pickup label; every other mode value gets Delivery.
    /// </summary>
    public string Mode(WebHideMode m) => m == WebHideMode.Pickup ? Pickup : Delivery;

    /// <summary>The words for why a channel's save failed.</summary>
    public string Failure(ChannelFailure f) => f switch
    {
        ChannelFailure.Offline => FailOffline,
        ChannelFailure.Session => FailSession,
        ChannelFailure.Forbidden => FailForbidden,
        ChannelFailure.Unavailable => FailUnavailable,
        ChannelFailure.Server => FailServer,
        _ => FailNotLanded,
    };

    /// <summary>Key → English label — also the fallback of the other tables.</summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Where it sells", ["categoryTitle"] = "Where the section sells",
        ["hallNote"] = "Dine-in (POS, table QR, kiosk) is not affected — the location menu and the stop are on the item card.",
        ["web"] = "Website and QR", ["hideWeb"] = "Hide on the website and QR", ["hideOn"] = "Hide only for",
        ["pickup"] = "Pickup", ["delivery"] = "Delivery",
        ["onlinePrice"] = "Online price", ["platformPrice"] = "Price on {channel}", ["priceHint"] = "Empty — the regular price",
        ["hideOnPlatform"] = "Hide on {channel}", ["save"] = "Save", ["clear"] = "Clear",
        ["loading"] = "Loading channels…",
        ["partial"] = "Not everything loaded — some channels may be missing.",
        ["noPlatforms"] = "No delivery platforms are connected to this location.",
        ["ownerOnly"] = "Platforms are managed by the account owner.",
        ["noRights"] = "Your role cannot change the website menu.",
        ["saving"] = "Saving…", ["retry"] = "Retry",
        ["notSaved"] = "{channel}: not saved",
        ["failOffline"] = "no connection", ["failSession"] = "sign in again",
        ["failForbidden"] = "not allowed for your role", ["failUnavailable"] = "not available in this region",
        ["failServer"] = "server error", ["failNotLanded"] = "the change did not apply, try again",
        ["badgeHidden"] = "Hidden: {list}", ["badgeWebNoDelivery"] = "Site: no delivery",
        ["badgeWebNoPickup"] = "Site: no pickup", ["badgeByCategory"] = "by section", ["badgeOwnPrice"] = "Own price: {list}",
        ["filterChip"] = "Hidden online", ["filterEmpty"] = "Nothing is hidden online.",
        ["action"] = "Where it sells", ["categoryAction"] = "Where the section sells",
    };

    /// <summary>
    /// Russian table, keyed like En; any key it lacks reads as English through T.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Где продаётся", ["categoryTitle"] = "Где продаётся раздел",
        ["hallNote"] = "Зал (касса, QR стола, киоск) не затрагивается — меню точки и стоп на карточке позиции.",
        ["web"] = "Сайт и QR", ["hideWeb"] = "Скрыть на сайте и QR", ["hideOn"] = "Скрыть только на",
        ["pickup"] = "Самовывоз", ["delivery"] = "Доставка",
        ["onlinePrice"] = "Онлайн-цена", ["platformPrice"] = "Цена на {channel}", ["priceHint"] = "Пусто — обычная цена",
        ["hideOnPlatform"] = "Скрыть на {channel}", ["save"] = "Сохранить", ["clear"] = "Очистить",
        ["loading"] = "Загружаем каналы…",
        ["partial"] = "Загрузилось не всё — часть каналов может не показаться.",
        ["noPlatforms"] = "К этой точке не подключены площадки доставки.",
        ["ownerOnly"] = "Площадки настраивает владелец аккаунта.",
        ["noRights"] = "Ваша должность не может менять меню сайта.",
        ["saving"] = "Сохраняем…", ["retry"] = "Повторить",
        ["notSaved"] = "{channel}: не сохранилось",
        ["failOffline"] = "нет сети", ["failSession"] = "войдите заново",
        ["failForbidden"] = "нет прав у вашей должности", ["failUnavailable"] = "недоступно в этом регионе",
        ["failServer"] = "ошибка сервера", ["failNotLanded"] = "правка не применилась, попробуйте ещё раз",
        ["badgeHidden"] = "Скрыто: {list}", ["badgeWebNoDelivery"] = "Сайт: без доставки",
        ["badgeWebNoPickup"] = "Сайт: без самовывоза", ["badgeByCategory"] = "разделом", ["badgeOwnPrice"] = "Своя цена: {list}",
        ["filterChip"] = "Скрыто онлайн", ["filterEmpty"] = "Онлайн ничего не скрыто.",
        ["action"] = "Где продаётся", ["categoryAction"] = "Где продаётся раздел",
    };

    /// <summary>
    /// Georgian table, keyed like En, with gaps also falling back to English. Its slots do not
    /// always sit at the end of a label, so templates must go through Fill rather than string
    /// concatenation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "სად იყიდება", ["categoryTitle"] = "სად იყიდება განყოფილება",
        ["hallNote"] = "დარბაზს (სალარო, მაგიდის QR, კიოსკი) არ ეხება — ლოკაციის მენიუ და სტოპი პოზიციის ბარათშია.",
        ["web"] = "საიტი და QR", ["hideWeb"] = "დამალვა საიტზე და QR-ზე", ["hideOn"] = "დამალვა მხოლოდ",
        ["pickup"] = "წაღებით", ["delivery"] = "მიტანით",
        ["onlinePrice"] = "ონლაინ ფასი", ["platformPrice"] = "ფასი {channel}-ზე", ["priceHint"] = "ცარიელი — ჩვეულებრივი ფასი",
        ["hideOnPlatform"] = "დამალვა {channel}-ზე", ["save"] = "შენახვა", ["clear"] = "გასუფთავება",
        ["loading"] = "არხები იტვირთება…",
        ["partial"] = "ყველაფერი ვერ ჩაიტვირთა — ზოგი არხი შეიძლება არ ჩანდეს.",
        ["noPlatforms"] = "ამ ლოკაციას მიტანის პლატფორმები არ აქვს მიერთებული.",
        ["ownerOnly"] = "პლატფორმებს ანგარიშის მფლობელი მართავს.",
        ["noRights"] = "თქვენს თანამდებობას საიტის მენიუს შეცვლა არ შეუძლია.",
        ["saving"] = "ინახება…", ["retry"] = "ხელახლა",
        ["notSaved"] = "{channel}: ვერ შეინახა",
        ["failOffline"] = "ქსელი არ არის", ["failSession"] = "შედით ხელახლა",
        ["failForbidden"] = "თქვენს თანამდებობას არ აქვს უფლება", ["failUnavailable"] = "ამ რეგიონში მიუწვდომელია",
        ["failServer"] = "სერვერის შეცდომა", ["failNotLanded"] = "ცვლილება არ ამოქმედდა, სცადეთ ხელახლა",
        ["badgeHidden"] = "დამალულია: {list}", ["badgeWebNoDelivery"] = "საიტი: მიტანის გარეშე",
        ["badgeWebNoPickup"] = "საიტი: წაღების გარეშე", ["badgeByCategory"] = "განყოფილებით", ["badgeOwnPrice"] = "საკუთარი ფასი: {list}",
        ["filterChip"] = "დამალული ონლაინ", ["filterEmpty"] = "ონლაინ არაფერია დამალული.",
        ["action"] = "სად იყიდება", ["categoryAction"] = "სად იყიდება განყოფილება",
    };

    /// <summary>
    /// The constructor is private, so these three are the only instances. ChannelName tells Russian
    /// apart by comparing this reference with Ru.
    /// </summary>
    internal static readonly ChannelText EnLabels = new(En);
    internal static readonly ChannelText Ru = new(RuTable);
    internal static readonly ChannelText Ka = new(KaTable);

    /// <summary>
    /// This instance's own table, set once at construction and never replaced.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    private ChannelText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Looks in this instance's table first, then in En. A key absent from En as well throws
    /// KeyNotFoundException, so every key read here must exist in En.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Exposes the instance's raw table, without the English fallback filled in.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    public string Title => T("title");

    public string CategoryTitle => T("categoryTitle");

    public string HallNote => T("hallNote");

    /// <summary>The website row's title — the site and the QR are the one storefront.</summary>
    public string Web => T("web");

    public string HideWeb => T("hideWeb");

    public string HideOn => T("hideOn");

    public string Pickup => T("pickup");

    public string Delivery => T("delivery");

    public string OnlinePrice => T("onlinePrice");

    /// <summary>
    /// Template with a {channel} slot, filled through Fill with a ChannelName result.
    /// </summary>
    public string PlatformPrice => T("platformPrice");

    public string PriceHint => T("priceHint");

    public string HideOnPlatform => T("hideOnPlatform");

    public string Save => T("save");

    public string Clear => T("clear");

    public string Loading => T("loading");

    public string Partial => T("partial");

    public string NoPlatforms => T("noPlatforms");

    public string OwnerOnly => T("ownerOnly");

    public string NoRights => T("noRights");

    public string Saving => T("saving");

    public string Retry => T("retry");

    /// <summary>
    /// Also a {channel} template, naming the channel whose save failed.
    /// </summary>
    public string NotSaved => T("notSaved");

    public string FailOffline => T("failOffline");

    public string FailSession => T("failSession");

    public string FailForbidden => T("failForbidden");

    public string FailUnavailable => T("failUnavailable");

    public string FailServer => T("failServer");

    /// <summary>
    /// Failure returns this for any value its switch does not list, not just for one failure kind.
    /// </summary>
    public string FailNotLanded => T("failNotLanded");

    /// <summary>
    /// Template with a {list} slot that Badge fills with comma-joined channel names.
    /// </summary>
    public string BadgeHidden => T("badgeHidden");

    public string BadgeWebNoDelivery => T("badgeWebNoDelivery");

    public string BadgeWebNoPickup => T("badgeWebNoPickup");

    /// <summary>
    /// Badge appends this only when something is hidden, never on its own.
    /// </summary>
    public string BadgeByCategory => T("badgeByCategory");

    public string BadgeOwnPrice => T("badgeOwnPrice");

    public string FilterChip => T("filterChip");

    public string FilterEmpty => T("filterEmpty");

    /// <summary>The item's action label.</summary>
    public string Action => T("action");

    public string CategoryAction => T("categoryAction");

    /// <summary>Fills a template's <c>{name}</c> slots.</summary>
    public static string Fill(string template, params (string Key, object? Value)[] pairs)
    {
        var s = template;
        // Each pair replaces every ordinal match of its slot in turn, so a value that itself
        // contains a later slot's braces gets filled too. Null values become empty, and slots with
        // no pair stay as written. Example: Fill(PlatformPrice, ("channel", "Wolt")) in English
        // gives "Price on Wolt".
        foreach (var (k, v) in pairs) s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    /// <summary>The table for a UI locale id — unknown is English, never a blank menu.</summary>
    public static ChannelText ForLocale(string? code)
    {
        // Null becomes empty and case is folded, so "RU-ru" and "ru" both reach Ru, while null or
        // "en-GB" falls through to English.
        var c = (code ?? "").ToLowerInvariant();
        // A prefix test, so any code starting with these letters matches, region suffixes
        // included.
        if (c.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (c.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        return EnLabels;
    }

    /// <summary>"Скрыто: Wolt, Glovo" — one badge for a whole group, from its summary.</summary>
    public string? Badge(ChannelSummary s)
    {
        // An empty summary gives null rather than an empty string, so callers can show no badge at
        // all.
        if (s.IsEmpty) return null;
        var parts = new List<string>();
        // Channels are named in HiddenIn order, using this instance's ChannelName.
        if (s.HiddenIn.Count > 0)
            parts.Add(Fill(BadgeHidden, ("list", string.Join(", ", s.HiddenIn.Select(ChannelName)))));
        // Only one website part is shown; when both modes are in the set, the delivery wording
        // wins.
        if (s.WebHiddenModes.Count > 0)
            parts.Add(s.WebHiddenModes.Contains(WebHideMode.Delivery) ? BadgeWebNoDelivery : BadgeWebNoPickup);
        // The section marker appears only beside a hide, because ByCategory alone adds nothing.
        if (s.ByCategory && s.AnyHidden) parts.Add(BadgeByCategory);
        // Own prices are mentioned only when nothing is hidden, so a summary with both hides and
        // prices shows just the hides.
        if (!s.AnyHidden && s.PricedIn.Count > 0)
            parts.Add(Fill(BadgeOwnPrice, ("list", string.Join(", ", s.PricedIn.Select(ChannelName)))));
        // Parts are joined with a middle dot. Example: HiddenIn Wolt and Glovo plus WebHiddenModes
        // {Pickup} in English gives "Hidden: Wolt, Glovo · Site: no pickup", and ByCategory true
        // appends " · by section".
        return string.Join(" · ", parts);
    }
}
