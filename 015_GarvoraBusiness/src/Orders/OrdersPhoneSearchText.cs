/*
 * Supplies the text labels for searching orders by guest phone in English, Russian or Georgian.
 * ForLocale picks one of three shared instances by the locale code's prefix; each label property
 * looks its key up in that instance's table and falls back to the English table when the key is
 * absent. The scope, found and foundMore labels contain {phone} or {n} placeholders, which callers
 * replace with Fill.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Orders;

/// <summary>Localized labels for the "find orders by guest phone" search.
/// Pure text + fallback to English; no I/O.</summary>
public sealed class OrdersPhoneSearchText
{
    public string Hint => T("hint");
    public string Action => T("action");
    public string Scope => T("scope");
    public string Found => T("found");
    public string FoundMore => T("foundMore");
    public string Nothing => T("nothing");
    public string Invalid => T("invalid");
    public string Unavailable => T("unavailable");
    public string Offline => T("offline");
    public string Searching => T("searching");

    /// <summary>
    /// The key-to-text table this instance reads; the constructor is private, so only the three
    /// static instances exist.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;
    private OrdersPhoneSearchText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// The fallback indexes En directly, so every key a property passes must exist in En or the
    /// lookup throws.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>The raw dictionary.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// The complete key set, used both as the English labels and as the fallback for the other
    /// tables.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["hint"] = "Order number or guest phone",
        ["action"] = "Find orders by guest phone",
        ["scope"] = "Orders of the guest with phone {phone} in this period",
        ["found"] = "Found by phone: {n}",
        ["foundMore"] = "Found by phone: {n} so far",
        ["nothing"] = "No orders with this phone in this period",
        ["invalid"] = "This doesn't look like a phone number — check the digits",
        ["unavailable"] = "Search by guest phone isn't available on this server yet — search by order number.",
        ["offline"] = "Search by phone needs a connection",
        ["searching"] = "Searching by phone…",
    };

    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["hint"] = "Номер заказа или телефон гостя",
        ["action"] = "Найти заказы по телефону гостя",
        ["scope"] = "Заказы гостя с телефоном {phone} за период",
        ["found"] = "Найдено по телефону: {n}",
        ["foundMore"] = "Найдено по телефону пока: {n}",
        ["nothing"] = "За этот период заказов с таким телефоном нет",
        ["invalid"] = "Не похоже на номер телефона — проверьте цифры",
        ["unavailable"] = "Поиск по телефону гостя на этом сервере пока недоступен — ищите по номеру заказа.",
        ["offline"] = "Поиск по телефону работает только при подключении к сети",
        ["searching"] = "Ищем по телефону…",
    };

    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["hint"] = "შეკვეთის ნომერი ან სტუმრის ტელეფონი",
        ["action"] = "შეკვეთების ძებნა სტუმრის ტელეფონით",
        ["scope"] = "{phone} ტელეფონის მქონე სტუმრის შეკვეთები ამ პერიოდში",
        ["found"] = "ტელეფონით ნაპოვნია: {n}",
        ["foundMore"] = "ტელეფონით ჯერჯერობით ნაპოვნია: {n}",
        ["nothing"] = "ამ პერიოდში ამ ტელეფონით შეკვეთები არ არის",
        ["invalid"] = "ეს ტელეფონის ნომერს არ ჰგავს — შეამოწმეთ ციფრები",
        ["unavailable"] = "სტუმრის ტელეფონით ძებნა ამ სერვერზე ჯერ მიუწვდომელია — მოძებნეთ შეკვეთის ნომრით.",
        ["offline"] = "ტელეფონით ძებნას ინტერნეტთან კავშირი სჭირდება",
        ["searching"] = "ვეძებთ ტელეფონით…",
    };

    /// <summary>
    /// Built once and shared, so ForLocale returns the same object on every call for a given
    /// language.
    /// </summary>
    internal static readonly OrdersPhoneSearchText EnLabels = new(En);
    internal static readonly OrdersPhoneSearchText Ru = new(RuTable);
    internal static readonly OrdersPhoneSearchText Ka = new(KaTable);

    public static string Fill(string template, params (string k, object? v)[] pairs)
    {
        var s = template;
        // Pairs are applied in order with ordinal matching, and a null value becomes an empty
        // string; for example, Fill("Found by phone: {n}", ("n", 3)) gives "Found by phone: 3",
        // and a placeholder with no pair stays in the text.
        foreach (var (k, v) in pairs) s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    public static OrdersPhoneSearchText ForLocale(string? code)
    {
        // Null becomes empty, and lowercasing lets "RU" or "Ka-GE" match the prefixes below.
        var c = (code ?? "").ToLowerInvariant();
        // A prefix match covers regional codes such as "ru-RU"; empty or unmatched codes fall
        // through to English.
        if (c.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (c.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        return EnLabels;
    }
}
