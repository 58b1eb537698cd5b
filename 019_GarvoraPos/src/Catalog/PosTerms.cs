/*
 * Maps a device's business type to three display words (item, catalog, guest) and uses them to
 * replace a fixed set of English and Russian interface strings. Overlay first resolves the type
 * through Of, which normalizes it and looks it up in ByBusinessType. The item-info and
 * empty-catalog keys are then looked up in tables keyed by the item or catalog word, and every
 * other key is built from the forms of the guest word. A null result means the base text stays.
 * Handles tells callers which keys and languages the overlay may decide.
 */
namespace Garvora.Pos.Catalog;

/// <summary>
/// What a pos device calls the things on its page, by business type.
/// </summary>
public static class PosTerms
{
    /// <summary>The three words one vertical's devices use on screen.</summary>
    public sealed record Words(string Item, string Catalog, string Guest);

    /// <summary>Words per business type.</summary>
    public static readonly IReadOnlyDictionary<string, Words> ByBusinessType = new Dictionary<string, Words>(StringComparer.Ordinal)
    {
        ["restaurant"] = new("dish", "menu", "guest"),
        ["cafe"] = new("dish", "menu", "guest"),
        ["bar"] = new("dish", "menu", "guest"),
        ["fastfood"] = new("dish", "menu", "guest"),
        ["canteen"] = new("dish", "menu", "guest"),
        ["retail"] = new("product", "catalog", "customer"),
        ["hotel"] = new("service", "services", "guest"),
        ["beauty"] = new("service", "services", "client"),
        ["pickup_point"] = new("parcel", "parcels", "recipient"),
        ["chat"] = new("service", "services", "client"),
        ["ecommerce"] = new("product", "catalog", "customer"),
        ["booking_services"] = new("service", "services", "client"),
        ["professional_services"] = new("service", "services", "client"),
        ["education"] = new("course", "courses", "student"),
        ["blog"] = new("article", "blog", "reader"),
        ["corporate_site"] = new("service", "services", "visitor"),
        ["widgets"] = new("service", "services", "visitor")
    };

    /// <summary>
    /// Russian forms per guest word. The third slot follows the verbs in the button, title and
    /// create lines, and the fourth follows "Телефон" and the one-per-receipt hint. "guest" has no
    /// entry because Overlay returns before reaching this table for it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Singular, string Plural, string Instrumental, string Genitive)> GuestRu =
        new Dictionary<string, (string, string, string, string)>
        {
            ["customer"] = ("покупатель", "покупатели", "покупателя", "покупателя"),
            ["client"] = ("клиент", "клиенты", "клиента", "клиента"),
            ["recipient"] = ("получатель", "получатели", "получателя", "получателя"),
            ["student"] = ("ученик", "ученики", "ученика", "ученика"),
            ["reader"] = ("читатель", "читатели", "читателя", "читателя"),
            ["visitor"] = ("посетитель", "посетители", "посетителя", "посетителя")
        };

    /// <summary>
    /// No possessive form is stored, because the phone label appends ’s to the capitalized
    /// singular.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Singular, string Plural)> GuestEn =
        new Dictionary<string, (string, string)>
        {
            ["customer"] = ("customer", "customers"),
            ["client"] = ("client", "clients"),
            ["recipient"] = ("recipient", "recipients"),
            ["student"] = ("student", "students"),
            ["reader"] = ("reader", "readers"),
            ["visitor"] = ("visitor", "visitors")
        };

    /// <summary>
    /// Keyed by the item word. "dish" is absent, so the food verticals get null from
    /// GetValueOrDefault and keep the base text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ItemInfoEn = new Dictionary<string, string>
    {
        ["product"] = "About the product", ["service"] = "About the service", ["parcel"] = "About the parcel",
        ["course"] = "About the course", ["article"] = "About the article"
    };
    private static readonly IReadOnlyDictionary<string, string> ItemInfoRu = new Dictionary<string, string>
    {
        ["product"] = "О товаре", ["service"] = "Об услуге", ["parcel"] = "О посылке",
        ["course"] = "О курсе", ["article"] = "О статье"
    };
    /// <summary>
    /// Keyed by the catalog word. "menu" is absent, so restaurant, cafe, bar, fastfood and canteen
    /// keep the base empty-menu text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CatalogEmptyEn = new Dictionary<string, string>
    {
        ["catalog"] = "Catalog is empty", ["services"] = "No services yet", ["parcels"] = "No parcels yet",
        ["courses"] = "No courses yet", ["blog"] = "No articles yet"
    };
    private static readonly IReadOnlyDictionary<string, string> CatalogEmptyRu = new Dictionary<string, string>
    {
        ["catalog"] = "Каталог пуст", ["services"] = "Услуг пока нет", ["parcels"] = "Посылок пока нет",
        ["courses"] = "Курсов пока нет", ["blog"] = "Статей пока нет"
    };

    /// <summary>Every key this overlay can decide, in one place.</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "PosTakingDishInfo", "PosMenuEmpty", "LoyaltyClaimButton", "LoyaltyClaimTitle",
        "LoyaltyClaimPhoneLabel", "LoyaltyClaimDoneTitle", "LoyaltyClaimHint", "LoyaltyClaimPending",
        "StoredValueDebtNoMatches", "StoredValueDebtNewGuest", "StoredValueDebtCreateGuest"
    ];

    /// <summary>
    /// Ordinal set built from Keys, so Handles matches exactly and case-sensitively. A key added to
    /// Keys without a case in the builders below is claimed by Handles, yet Overlay yields null for
    /// it.
    /// </summary>
    private static readonly HashSet<string> KeySet = new(Keys, StringComparer.Ordinal);

    /// <summary>
    /// The terms of the device's own business type, or null for an unknown type.
    /// </summary>
    public static Words? Of(string businessType)
    {
        // The normalized id, not the raw input, is what gets looked up. A null from normalization
        // counts as an unknown type.
        var id = PosVerticalDefaults.Normalize(businessType);
        return id is not null && ByBusinessType.TryGetValue(id, out var words) ? words : null;
    }

    /// <summary>Whether this overlay decides the key in the given language.</summary>
    public static bool Handles(string key, string language)
        => language is "en" or "ru" && KeySet.Contains(key);

    /// <summary>
    /// The terminal's word for a key in the given language and business type.
    /// Null when the word is the base one.
    /// </summary>
    public static string? Overlay(string businessType, string key, string language)
    {
        var terms = Of(businessType);
        // An unknown business type yields null for every key, so the base text shows.
        if (terms is null)
        {
            return null;
        }

        // The same two languages as Handles, compared exactly, so "RU" or "en-US" returns null.
        var ru = language == "ru";
        if (!ru && language != "en")
        {
            return null;
        }

        // Only the two item and catalog keys are matched here. Any other string, including one
        // outside Keys, falls through to the guest builders, which return null for keys they don't
        // name.
        switch (key)
        {
            case "PosTakingDishInfo":
                return (ru ? ItemInfoRu : ItemInfoEn).GetValueOrDefault(terms.Item);
            case "PosMenuEmpty":
                return (ru ? CatalogEmptyRu : CatalogEmptyEn).GetValueOrDefault(terms.Catalog);
            default:
                // Types whose guest word is "guest" (the food verticals and hotel) keep the base
                // text. For example, "beauty" resolves to client, so LoyaltyClaimButton in English
                // becomes "Add client".
                return terms.Guest == "guest" ? null : (ru ? GuestRuText(key, terms.Guest) : GuestEnText(key, terms.Guest));
        }
    }

    private static string? GuestRuText(string key, string guest)
    {
        if (!GuestRu.TryGetValue(guest, out var g))
        {
            return null;
        }
        // Upper-cases only the first character, so "клиент" becomes "Клиент". This indexes [0],
        // which works because every singular in the table is non-empty.
        var cap = char.ToUpperInvariant(g.Singular[0]) + g.Singular[1..];
        // Used only by the no-matches line, e.g. "Клиенты не найдены".
        var capPlural = char.ToUpperInvariant(g.Plural[0]) + g.Plural[1..];
        // A key not listed here returns null, leaving the base text.
        return key switch
        {
            "LoyaltyClaimButton" => "Привязать " + g.Instrumental,
            "LoyaltyClaimTitle" => "Привязать " + g.Instrumental + " к чеку",
            "LoyaltyClaimPhoneLabel" => "Телефон " + g.Genitive,
            "LoyaltyClaimDoneTitle" => cap + " привязан",
            "LoyaltyClaimHint" => cap + " получит баллы и штампы за этот чек, как если бы назвал номер на кассе. К чеку можно привязать только одного " + g.Genitive + ".",
            "LoyaltyClaimPending" => cap + " привязан к чеку. Если чек подходит под условия программы, баллы появятся в течение минуты.",
            "StoredValueDebtNoMatches" => capPlural + " не найдены",
            "StoredValueDebtNewGuest" => "Новый " + g.Singular,
            "StoredValueDebtCreateGuest" => "Добавить " + g.Instrumental,
            _ => null
        };
    }

    private static string? GuestEnText(string key, string guest)
    {
        if (!GuestEn.TryGetValue(guest, out var g))
        {
            return null;
        }
        // "visitor" becomes "Visitor", giving "Visitor’s phone" and "Visitor added".
        var cap = char.ToUpperInvariant(g.Singular[0]) + g.Singular[1..];
        // For example, "pickup_point" resolves to recipient, so StoredValueDebtNoMatches yields
        // "No recipients found".
        return key switch
        {
            "LoyaltyClaimButton" => "Add " + g.Singular,
            "LoyaltyClaimTitle" => "Add a " + g.Singular + " to this receipt",
            "LoyaltyClaimPhoneLabel" => cap + "’s phone",
            "LoyaltyClaimDoneTitle" => cap + " added",
            "LoyaltyClaimHint" => $"The {g.Singular} gets points and stamps for this receipt, as if they had given their number at the till. A receipt can be linked to one {g.Singular} only.",
            "LoyaltyClaimPending" => "The " + g.Singular + " is added to the receipt. If it qualifies for the program, points will appear within a minute.",
            "StoredValueDebtNoMatches" => "No " + g.Plural + " found",
            "StoredValueDebtNewGuest" => "New " + g.Singular,
            "StoredValueDebtCreateGuest" => "Add " + g.Singular,
            _ => null
        };
    }
}
