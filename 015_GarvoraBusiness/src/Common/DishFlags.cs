/*
 * Holds a fixed, ordered table of dish flags and a lookup by code. Each flag is built from a code,
 * an emoji, a category string and three label strings. The table is static and shared read-only,
 * so callers can use it in any order without setup.
 */
namespace Garvora.Business.Common;

/// <summary>
/// Allergen / diet / feature flags available on dishes. Kept in one place so any
/// service can resolve a flag code to its human label and emoji.
/// </summary>
public static class DishFlags
{
    /// <summary>
    /// Flags are grouped by category in the same order as Categories. Codes must stay unique
    /// because ByCode returns the first match. Emojis are not unique (vegan and soy share one), so
    /// a flag can't be looked up by its emoji.
    /// </summary>
    public static readonly IReadOnlyList<DishFlag> All =
    [
        // Allergens
        new("gluten_free", "🌾", "allergen", "Gluten Free", "Без глютена", "გლუტენის გარეშე"),
        new("contains_gluten", "⚠️", "allergen", "Contains Gluten", "Содержит глютен", "შეიცავს გლუტენს"),
        new("nuts", "🥜", "allergen", "Contains Nuts", "Содержит орехи", "თხილი"),
        new("dairy", "🥛", "allergen", "Contains Dairy", "Содержит молоко", "რძის პროდუქტი"),
        new("eggs", "🥚", "allergen", "Contains Eggs", "Содержит яйца", "კვერცხი"),
        new("shellfish", "🦐", "allergen", "Contains Shellfish", "Моллюски", "ზღვის პროდუქტი"),
        new("soy", "🌱", "allergen", "Contains Soy", "Содержит сою", "სოია"),
        // Dietary
        new("vegan", "🌱", "diet", "Vegan", "Веганское", "ვეგანური"),
        new("vegetarian", "🥬", "diet", "Vegetarian", "Вегетарианское", "ვეგეტარიანული"),
        new("halal", "☪️", "diet", "Halal", "Халяль", "ჰალალი"),
        new("kosher", "✡️", "diet", "Kosher", "Кошерное", "კოშერი"),
        new("keto", "🥑", "diet", "Keto", "Кето", "კეტო"),
        // Features
        new("spicy", "🌶️", "feature", "Spicy", "Острое", "ცხარე"),
        new("very_spicy", "🔥", "feature", "Very Spicy", "Очень острое", "ძალიან ცხარე"),
        new("chef_special", "👨‍🍳", "feature", "Chef's Special", "От шефа", "შეფის კერძი"),
        new("new", "✨", "feature", "New", "Новинка", "ახალი"),
        new("popular", "⭐", "feature", "Popular", "Популярное", "პოპულარული"),
        new("organic", "🌿", "feature", "Organic", "Органическое", "ორგანული"),
        new("local", "📍", "feature", "Local", "Местное", "ადგილობრივი"),
        new("seasonal", "🍂", "feature", "Seasonal", "Сезонное", "სეზონური"),
    ];

    /// <summary>
    /// Lists each category string used in All, in the same order.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories = ["allergen", "diet", "feature"];

    /// <summary>
    /// Scans linearly with an exact, case-sensitive match and returns null for an unknown code. For
    /// example, "Vegan" gives null while "vegan" gives the vegan entry.
    /// </summary>
    public static DishFlag? ByCode(string code) => All.FirstOrDefault(f => f.Code == code);
}
