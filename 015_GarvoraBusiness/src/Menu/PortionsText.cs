/*
 * Holds the visible portions texts in English, Russian and Georgian and picks one table by the
 * locale code's prefix. Each property reads its key from the chosen table and falls back to the
 * English table when the key is absent. Fill substitutes {key} placeholders, while Row and Failure
 * combine these texts with a counter or a failure kind.
 */
namespace Garvora.Business.Menu;

/// <summary>
/// Visible texts for portions per language.
/// </summary>
public sealed class PortionsText
{
    /// <summary>
    /// Replaces every ordinal occurrence of each {key}, with null values becoming empty. Pairs are
    /// applied in order on the previous result, so a value containing a later placeholder gets
    /// replaced too. Example: Fill("{n} of {set} left", ("n", 3), ("set", 10)) gives "3 of 10
    /// left".
    /// </summary>
    public static string Fill(string template, params (string Key, object?)[] pairs)
    {
        var s = template;
        foreach (var (k, v) in pairs) s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Also serves as the fallback table for every language in T.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Portions for today", ["field"] = "Portions left",
        ["save"] = "Save", ["clear"] = "Don't count", ["saving"] = "Saving…",
        ["retry"] = "Retry", ["notSaved"] = "Portions: not saved",
        ["out"] = "Stopped: sold out", ["outLong"] = "Sold out — the item is stopped at this location.", ["none"] = "Not counted — sells without a limit.",
        ["hint"] = "Each order reduces the count; at zero the item stops at this location by itself. A new number puts it back on sale.",
        ["invalid"] = "A whole number from 1 to 9999",
        ["failOffline"] = "no connection", ["failSession"] = "sign in again", ["failForbidden"] = "not allowed for your role",
        ["failUnavailable"] = "not available in this region", ["failConflict"] = "changed at the same time, try again",
        ["failServer"] = "server error", ["action"] = "Portions for today", ["noLocation"] = "Choose a location first.",
        ["loading"] = "Loading…", ["readFailed"] = "Could not load the counts", ["left"] = "{n} left", ["leftOf"] = "{n} of {set} left",
    };

    /// <summary>
    /// Uses the same keys as En, and keeps the {n} and {set} placeholders so that Fill works the
    /// same here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Порции на сегодня", ["field"] = "Осталось порций",
        ["save"] = "Сохранить", ["clear"] = "Без счёта", ["saving"] = "Сохраняем…",
        ["retry"] = "Повторить", ["notSaved"] = "Порции: не сохранилось",
        ["out"] = "На стопе: закончилось", ["outLong"] = "Закончилось — позиция на стопе в этой точке.", ["none"] = "Без счёта — продаётся без ограничения.",
        ["hint"] = "Каждый заказ уменьшает остаток; на нуле позиция сама уходит в стоп этой точки. Новое число вернёт её в продажу.",
        ["invalid"] = "Целое число от 1 до 9999",
        ["failOffline"] = "нет сети", ["failSession"] = "войдите заново", ["failForbidden"] = "нет прав у вашей должности",
        ["failUnavailable"] = "недоступно в этом регионе", ["failConflict"] = "одновременная правка, попробуйте ещё раз",
        ["failServer"] = "ошибка сервера", ["action"] = "Порции на сегодня", ["noLocation"] = "Сначала выберите точку.",
        ["loading"] = "Загружаем…", ["readFailed"] = "Не удалось загрузить остатки", ["left"] = "Осталось {n}", ["leftOf"] = "Осталось {n} из {set}",
    };

    /// <summary>
    /// Same keys and placeholders as En.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "პორციები დღეს", ["field"] = "დარჩენილი პორციები",
        ["save"] = "შენახვა", ["clear"] = "დათვლის გარეშე", ["saving"] = "ინახება…",
        ["retry"] = "ხელახლა", ["notSaved"] = "პორციები: ვერ შეინახა",
        ["out"] = "სტოპზე: გათავდა", ["outLong"] = "გათავდა — პოზიცია ამ ლოკაციაში სტოპზეა.", ["none"] = "დათვლის გარეშე — იყიდება შეზღუდვის გარეშე.",
        ["hint"] = "ყოველი შეკვეთა ამცირებს ნაშთს; ნულზე პოზიცია თავად გადადის ამ ლოკაციის სტოპში. ახალი რიცხვი მას გაყიდვაში დააბრუნებს.",
        ["invalid"] = "მთელი რიცხვი 1-დან 9999-მდე",
        ["failOffline"] = "ქსელი არ არის", ["failSession"] = "შედით ხელახლა", ["failForbidden"] = "თქვენს თანამდებობას არ აქვს უფლება",
        ["failUnavailable"] = "ამ რეგიონში მიუწვდომელია", ["failConflict"] = "ერთდროული ცვლილება, სცადეთ ხელახლა",
        ["failServer"] = "სერვერის შეცდომა", ["action"] = "პორციები დღეს", ["noLocation"] = "ჯერ აირჩიეთ ლოკაცია.",
        ["loading"] = "იტვირთება…", ["readFailed"] = "ნაშთები ვერ ჩაიტვირთა", ["left"] = "დარჩა {n}", ["leftOf"] = "დარჩა {n} / {set}",
    };

    /// <summary>
    /// Static initializers run in declaration order, so this line must stay after the three tables.
    /// Moved above them, the constructors would receive null.
    /// </summary>
    internal static readonly PortionsText EnLabels = new(En), Ru = new(RuTable), Ka = new(KaTable);
    private readonly IReadOnlyDictionary<string, string> _t;
    private PortionsText(IReadOnlyDictionary<string, string> t) => _t = t;

    public static PortionsText ForLocale(string code)
    {
        // A null code becomes empty and so selects English. For example, "ru-RU" lowercases to
        // "ru-ru" and selects Ru.
        var c = (code ?? "").ToLowerInvariant();
        return c.StartsWith("ka", StringComparison.Ordinal) ? Ka
             : c.StartsWith("ru", StringComparison.Ordinal) ? Ru : EnLabels;
    }

    /// <summary>
    /// Exposes the chosen raw table itself rather than a copy.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;
    /// <summary>
    /// Falls back to English per key. A key missing from En as well throws KeyNotFoundException.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    public string Title => T("title");
    /// <summary>
    /// Left contains {n}, and LeftOf contains {n} and {set}; both are meant to be passed to Fill.
    /// </summary>
    public string Left => T("left");
    public string LeftOf => T("leftOf");
    public string Out => T("out");
    public string OutLong => T("outLong");
    public string None => T("none");
    public string Field => T("field");
    public string Hint => T("hint");
    public string Invalid => T("invalid");
    public string Save => T("save");
    public string Clear => T("clear");
    public string Saving => T("saving");
    public string Retry => T("retry");
    public string NotSaved => T("notSaved");
    public string FailOffline => T("failOffline");
    public string FailSession => T("failSession");
    public string FailForbidden => T("failForbidden");
    public string FailUnavailable => T("failUnavailable");
    public string FailConflict => T("failConflict");
    public string FailServer => T("failServer");
    public string Action => T("action");
    public string NoLocation => T("noLocation");
    public string Loading => T("loading");
    public string ReadFailed => T("readFailed");

    /// <summary>
    /// Server, and any value not listed, maps to the server error text.
    /// </summary>
    public string Failure(PortionsFailure f) => f switch
    {
        PortionsFailure.Offline => FailOffline, PortionsFailure.Session => FailSession, PortionsFailure.Forbidden => FailForbidden,
        PortionsFailure.Unavailable => FailUnavailable, PortionsFailure.Conflict => FailConflict, _ => FailServer,
    };

    /// <summary>The sold-out text when exhausted, otherwise "{n} of {set} left".</summary>
    public string Row(PortionCounter c) => c.Exhausted
        ? Out
        : Fill(LeftOf, ("n", Portions.LeftLabel(c)), ("set", Portions.Number(c.Set)));
}
