/*
 * Holds the fixed catalogue of standard allergen, promotional and dietary labels, each with
 * English, Russian and Georgian names, and merges it with a user's own labels. On load, Reconcile
 * places all standard labels first and appends saved labels whose ids are not standard. CustomOnly
 * removes standard ids again before saving. Because both steps use IsStandard, a saved entry with
 * a standard id can never replace or change a seed label.
 */
namespace Garvora.Business.Labels;

/// <summary>
/// Standard seed catalogue: 14 allergens + promotional + dietary labels. Ids immutable
/// constants. Standard = seed-id only, shown first and read-only; the rest are user custom
/// labels with create/remove lifecycle.
/// </summary>
public static class DefaultLabels
{
    /// <summary>
    /// Builds a seed label whose Name is the English text, with that same text repeated under the
    /// "en" key. This gives LocalizedName an English fallback for every standard label.
    /// </summary>
    private static Label L(string id, string en, string ru, string ka, string category) => new()
    {
        Id = id, Name = en, Category = category,
        NameTranslations = new Dictionary<string, string> { ["en"] = en, ["ru"] = ru, ["ka"] = ka }
    };

    /// <summary>
    /// The order here is the display order, because Reconcile copies the list as it stands. The
    /// list has 29 entries: 14 allergens followed by 15 special and dietary labels.
    /// </summary>
    public static readonly IReadOnlyList<Label> All =
    [
        // Global allergens (id = EN machine identifier)
        L("peanuts", "Peanuts", "Арахис", "არაქისი", "allergen"),
        L("celery", "Celery", "Сельдерей", "ნიახური", "allergen"),
        L("crustaceans", "Crustaceans", "Ракообразные", "კიბოსნაირნი", "allergen"),
        L("tree-nuts", "Tree Nuts", "Орехи", "თხილი", "allergen"),
        L("gluten", "Gluten", "Глютен", "გლუტენი", "allergen"),
        L("milk", "Milk", "Молоко", "რძე", "allergen"),
        L("lupin", "Lupin", "Люпин", "ლუპინი", "allergen"),
        L("molluscs", "Molluscs", "Моллюски", "მოლუსკები", "allergen"),
        L("mustard", "Mustard", "Горчица", "მდოგვი", "allergen"),
        L("egg", "Egg", "Яйца", "კვერცხი", "allergen"),
        L("fish", "Fish", "Рыба", "თევზი", "allergen"),
        L("sesame", "Sesame", "Кунжут", "სეზამი", "allergen"),
        L("soybeans", "Soybeans", "Соя", "სოია", "allergen"),
        L("sulphur-dioxide", "Sulphur Dioxide", "Диоксид серы", "გოგირდის დიოქსიდი", "allergen"),
        // Promotional and dietary
        L("sold-out", "Sold out", "Распродано", "გაყიდული", "special"),
        L("chef-suggestion", "Chef's Suggestion", "Рекомендация шефа", "შეფის რეკომენდაცია", "special"),
        L("home-cooked", "Home Cooked", "Домашнее", "სახლის კერძი", "special"),
        L("new", "New", "Новинка", "ახალი", "special"),
        L("chef-specialty", "Chef's Specialty", "Фирменное блюдо шефа", "შეფის სპეციალობა", "special"),
        L("i-love", "I love", "Я люблю", "მიყვარს", "special"),
        L("organic", "Organic", "Органическое", "ორგანული", "dietary"),
        L("vegetarian", "Vegetarian", "Вегетарианское", "ვეგეტარიანული", "dietary"),
        L("vegan", "Vegan", "Веганское", "ვეგანური", "dietary"),
        L("halal", "Halal", "Халяль", "ჰალალი", "dietary"),
        L("local-product", "Local Product", "Местный продукт", "ადგილობრივი პროდუქტი", "special"),
        L("red-pepper", "Spicy", "Острое", "მწარე", "special"),
        L("fresh-frozen", "Fresh frozen", "Свежемороженое", "ახლად გაყინული", "special"),
        L("gluten-free", "Gluten Free", "Без глютена", "უგლუტენო", "dietary"),
        L("sulfite-free", "Sulfite free", "Без сульфитов", "სულფიტის გარეშე", "dietary"),
    ];

    /// <summary>
    /// Must stay below All. Static field initializers run in the order they appear, so if this came
    /// first, All would still be null when Select runs and type initialization would fail.
    /// </summary>
    private static readonly HashSet<string> StandardIds = [.. All.Select(l => l.Id)];
    public static bool IsStandard(string id) => StandardIds.Contains(id);

    /// Standard defaults + user custom (saved entries with a standard id are ignored — no spoofing).
    public static IReadOnlyList<Label> Reconcile(IEnumerable<Label> saved)
    {
        // Copies the seed list first, so standard labels always lead. Saved custom labels follow
        // in their saved order.
        var all = new List<Label>(All);
        // Example: saved [gluten, house-sauce] gives the 29 seed labels plus house-sauce; the
        // saved gluten is dropped. Duplicate custom ids are not merged and pass through as they
        // are.
        all.AddRange(saved.Where(l => !IsStandard(l.Id)));
        return [.. all];
    }

    /// Only user-custom labels (what gets persisted to labels.json).
    public static IReadOnlyList<Label> CustomOnly(IEnumerable<Label> all) =>
        all.Where(l => !IsStandard(l.Id)).ToList();
}
