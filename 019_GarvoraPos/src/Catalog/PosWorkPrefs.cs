/*
 * Reads per-site cashier work preferences from a loosely typed JSON object into PosWorkPrefs.
 * Missing or malformed values fall back to defaults instead of failing. PosWorkChoice then merges
 * optional per-device values with those site prefs. It records where each effective value came
 * from, which lets callers find device overrides and decide whether a feedback sound may play.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

public sealed record PosWorkPrefs
{
    /// <summary>
    /// Скільки хвилин спокою до автоблокування каси. 0 — вимкнено. Тик 15 с.
    /// </summary>
    public int AutoLockMinutes { get; init; }

    public PosFeedbackSound? Sound { get; init; }

    /// <summary>Вібровідгук; null — не задано.</summary>
    public bool? Haptics { get; init; }

    public bool KeyboardShortcuts { get; init; } = true;

    public bool InstantPayKeys { get; init; } = true;

    /// <summary>
    /// Після оплати — одразу нове замовлення (<c>autoNextAfterPay</c>). Порожнє — вимкнено.
    /// </summary>
    public bool AutoNextAfterPay { get; init; }

    public bool HapticsUnsupported => Haptics == true;

    /// <summary>
    /// Accepts either a JSON number or a numeric string. Any other JSON kind yields 0, which means
    /// off.
    /// </summary>
    public static int AutoLockMinutesOf(JsonNode? v)
    {
        if (v is not JsonValue jv) return 0;
        double d;
        switch (jv.GetValueKind())
        {
            case JsonValueKind.String:
                var s = jv.GetValue<string>().Trim();
                if (s.Length == 0 || !double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) return 0;
                break;
            case JsonValueKind.Number: d = jv.GetValue<double>(); break;
            default: return 0;
        }
        // Non-finite or non-positive values mean off. Other values are rounded half up, raised to
        // at least 1 and capped at 120. For example, 0.3 becomes 1, "7.5" becomes 8 and 500
        // becomes 120.
        return !double.IsFinite(d) || d <= 0 ? 0 : (int)Math.Min(PosIdleLock.MaxMinutes, Math.Max(1, Math.Floor(d + 0.5)));
    }

    public static PosFeedbackSound? SoundOf(JsonNode? v) => Str(v) switch
    {
        "off" => PosFeedbackSound.Off,
        "errors" => PosFeedbackSound.Errors,
        "scans" => PosFeedbackSound.Scans,
        _ => null,
    };

    public static bool? HapticsOf(JsonNode? v) => Str(v) switch { "on" => true, "off" => false, _ => null };
    /// <summary>
    /// Only the exact string "off" disables this setting; a missing, non-string or unknown value
    /// keeps it on.
    /// </summary>
    public static bool ShortcutsOf(JsonNode? v) => Str(v) != "off";
    // Усталено ввімкнено.
    public static bool InstantPayOf(JsonNode? v) => Str(v) != "off";

    /// <summary>Boolean із JSON (не рядок): порожнє — вимкнено.</summary>
    public static bool AutoNextOf(JsonNode? v) => v is JsonValue jv && jv.GetValueKind() is JsonValueKind.True;

    /// <summary>null — усталені значення, не помилка.</summary>
    public static PosWorkPrefs Of(JsonObject? a) => a is null ? new() : new()
    {
        AutoLockMinutes = AutoLockMinutesOf(a["autoLockMinutes"]),
        Sound = SoundOf(a["feedbackSound"]),
        Haptics = HapticsOf(a["feedbackHaptics"]),
        KeyboardShortcuts = ShortcutsOf(a["keyboardShortcuts"]),
        InstantPayKeys = InstantPayOf(a["instantPayKeys"]),
        AutoNextAfterPay = AutoNextOf(a["autoNextAfterPay"]),
    };

    /// <summary>Чи чути звук: «errors» — лише про помилки, «off» — ніколи.</summary>
    public static bool SoundAllowed(PosFeedbackSound? sound, bool error)
        => sound switch { PosFeedbackSound.Errors => error, PosFeedbackSound.Off => false, _ => true };

    private static string? Str(JsonNode? n)
        => n is JsonValue jv && jv.GetValueKind() is JsonValueKind.String ? jv.GetValue<string>() : null;
}

public sealed record PosWorkChoice(
    PosChoice<bool> KeyboardShortcuts,
    PosChoice<PosFeedbackSound> Sound,
    PosChoice<int> AutoLockMinutes,
    PosWorkPrefs Site)
{
    /// <summary>
    /// A null site falls back to default prefs. Each device value, when given, is paired with the
    /// site value through PosCatalogChoice.Resolve, and the site prefs are kept for the sound
    /// check.
    /// </summary>
    public static PosWorkChoice Resolve(PosWorkPrefs? site, bool? shortcuts, PosFeedbackSound? sound, int? autoLock)
    {
        var s = site ?? new();
        return new(
            PosCatalogChoice.Resolve(shortcuts, s.KeyboardShortcuts, PosValueOrigin.Point),
            PosCatalogChoice.Resolve(sound, s.Sound.GetValueOrDefault(), PosValueOrigin.Point),
            PosCatalogChoice.Resolve(autoLock is { } m ? Math.Clamp(m, 0, PosIdleLock.MaxMinutes) : null, s.AutoLockMinutes, PosValueOrigin.Point),
            s);
    }

    /// <summary>
    /// The device sound is used only when its origin is Device. Otherwise the nullable site sound
    /// decides, and a null site sound allows every sound.
    /// </summary>
    public bool SoundAllowed(bool error)
        => PosWorkPrefs.SoundAllowed(Sound.Origin == PosValueOrigin.Device ? Sound.Value : Site.Sound, error);

    /// <summary>Імена полів, які на касі відрізняються від точки.</summary>
    public IEnumerable<string> Overrides()
    {
        // Names are yielded in a fixed order for each setting that does not follow the site.
        if (!KeyboardShortcuts.FollowsSite) yield return "keyboardShortcuts";
        if (!Sound.FollowsSite) yield return "feedbackSound";
        if (!AutoLockMinutes.FollowsSite) yield return "autoLockMinutes";
    }
}
