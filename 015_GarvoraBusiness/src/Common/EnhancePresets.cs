/*
 * Defines AI image-enhance presets and a static list of them with lookup by id. Each preset pairs
 * an id and icon with prompt text and the En, Ru and Ka labels. Label lowercases the locale, so
 * "RU" gives Ru, but "ru-RU" falls back to En.
 */
namespace Garvora.Business.Common;

/// <summary>AI image-enhance quick picks.</summary>
public sealed record EnhancePreset(string Id, string Icon, string PromptText, string En, string Ru, string Ka)
{
    /// <summary>Localised label for the preset in a ui locale (falls back to English).</summary>
    public string Label(string locale) => locale.ToLowerInvariant() switch
    {
        "ru" => Ru,
        "ka" => Ka,
        _ => En,
    };
}

public static class EnhancePresets
{
    /// <summary>
    /// ById matches against these ids, so they must stay unique. PromptText carries the
    /// instruction, while the other strings are for display.
    /// </summary>
    public static readonly IReadOnlyList<EnhancePreset> All =
    [
        new("brighter", "🔆", "Make the image brighter and well-lit with natural, even lighting. Remove dark shadows.", "Brighter", "Ярче", "უფრო ნათელი"),
        new("vivid_colors", "🎨", "Increase color saturation and vibrancy to make the food colors pop and look more appealing.", "Vivid colors", "Сочные цвета", "ნათელი ფერები"),
        new("appetizing", "😋", "Make the food look more appetizing, fresh, and delicious. Enhance textures and natural food appeal.", "Appetizing", "Аппетитнее", "მადისაღმძვრელი"),
        new("sharpen", "🔍", "Increase sharpness and enhance fine details of the dish. Make textures crisp and clear.", "Sharpen", "Резче", "სიმკვეთრე"),
        new("clean_bg", "🧹", "Clean up and declutter the background so the dish is the clear focus. Keep it natural.", "Clean background", "Чистый фон", "სუფთა ფონი"),
        new("studio", "📸", "Give the photo a professional food-photography studio look with soft, flattering light.", "Studio look", "Студийный вид", "სტუდიური სახე"),
    ];

    /// <summary>
    /// Matches Id exactly and case-sensitively. It returns null for an unknown id, so callers must
    /// handle a missing preset.
    /// </summary>
    public static EnhancePreset? ById(string id) => All.FirstOrDefault(p => p.Id == id);
}
