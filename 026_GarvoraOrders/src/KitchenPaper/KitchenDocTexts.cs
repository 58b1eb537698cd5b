/*
 * Holds the fixed kitchen print strings, looked up by locale and then by key. There are three
 * locale tables, "en", "ru" and "ka", and each has the same twenty keys. Some values contain {n},
 * {table} or {time} placeholders, which KitchenDocs.Fill replaces by plain text substitution.
 * KitchenDocs.Texts chooses the table, falling back to the base language and then to "en".
 */
namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Словари текста документов печати кухни, RU/EN/KA.
/// </summary>
public static class KitchenDocTexts
{
    /// <summary>
    /// Both the outer and inner dictionaries compare keys ordinally, so "EN" does not match here
    /// directly; Texts handles that by lowercasing the base part before its second lookup. The
    /// builders read entries with the indexer (t["table"] and similar), which throws
    /// KeyNotFoundException on a missing key. So every key they read must exist in every locale
    /// table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Kitchen =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["expoTitle"] = "EXPO RUNNER",
                ["expoOther"] = "Other",
                ["course"] = "Course {n}",
                ["held"] = "on hold",
                ["fireCourse"] = "FIRE COURSE {n}",
                ["fireCourseTable"] = "TABLE {table} — FIRE COURSE {n}",
                ["stoplistTitle"] = "STOP LIST",
                ["stoplistAsOf"] = "As of {time}",
                ["stoplistEmpty"] = "Stop list is empty",
                ["stoplistUntil"] = "until {time}",
                ["stoplistEverywhere"] = "all locations",
                ["itemsTotal"] = "Items: {n}",
                ["table"] = "Table",
                ["waiter"] = "Waiter",
                ["guest"] = "Guest",
                ["allergens"] = "Allergens",
                ["diet"] = "Diet",
                ["orderNote"] = "Order note",
                ["guestAllergy"] = "GUEST ALLERGY",
                ["allergyContains"] = "CONTAINS",
            },
            ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["expoTitle"] = "БЕГУНОК РАЗДАЧИ",
                ["expoOther"] = "Прочее",
                ["course"] = "Курс {n}",
                ["held"] = "ждёт команды",
                ["fireCourse"] = "ПОДАТЬ КУРС {n}",
                ["fireCourseTable"] = "СТОЛ {table} — ПОДАТЬ КУРС {n}",
                ["stoplistTitle"] = "СТОП-ЛИСТ",
                ["stoplistAsOf"] = "На {time}",
                ["stoplistEmpty"] = "Стоп-лист пуст",
                ["stoplistUntil"] = "до {time}",
                ["stoplistEverywhere"] = "во всех точках",
                ["itemsTotal"] = "Позиций: {n}",
                ["table"] = "Стол",
                ["waiter"] = "Официант",
                ["guest"] = "Гость",
                ["allergens"] = "Аллергены",
                ["diet"] = "Диета",
                ["orderNote"] = "К заказу",
                ["guestAllergy"] = "АЛЛЕРГИЯ ГОСТЯ",
                ["allergyContains"] = "СОДЕРЖИТ",
            },
            ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["expoTitle"] = "გაცემის ფურცელი",
                ["expoOther"] = "სხვა",
                ["course"] = "კურსი {n}",
                ["held"] = "ელოდება ბრძანებას",
                ["fireCourse"] = "მიაწოდეთ კურსი {n}",
                ["fireCourseTable"] = "მაგიდა {table} — მიაწოდეთ კურსი {n}",
                ["stoplistTitle"] = "სტოპ-სია",
                ["stoplistAsOf"] = "{time}-ის მდგომარეობით",
                ["stoplistEmpty"] = "სტოპ-სია ცარიელია",
                ["stoplistUntil"] = "{time}-მდე",
                ["stoplistEverywhere"] = "ყველა ფილიალში",
                ["itemsTotal"] = "პოზიციები: {n}",
                ["table"] = "მაგიდა",
                ["waiter"] = "მიმტანი",
                ["guest"] = "სტუმარი",
                ["allergens"] = "ალერგენები",
                ["diet"] = "დიეტა",
                ["orderNote"] = "შეკვეთაზე",
                ["guestAllergy"] = "სტუმრის ალერგია",
                ["allergyContains"] = "შეიცავს",
            },
        };
}
