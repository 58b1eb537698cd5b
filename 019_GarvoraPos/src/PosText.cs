using System.Globalization;

namespace Garvora.Pos;

/// <summary>
/// POS text lookup. The caller app supplies an optional resolve delegate that returns localized text for a key.
/// If resolve returns nothing usable, the English literal is returned instead, so an unresolved key
/// is never displayed as text to the user.
/// </summary>
public sealed class PosText
{
    /// <summary>English default instance (for non-localized tests and fallbacks).</summary>
    public static PosText En { get; } = new();

    private readonly Func<string, string>? _resolve;

    public PosText(Func<string, string>? resolve = null)
    {
        _resolve = resolve;
    }

    /// <summary>
    /// Literal key lookup.<br />
    /// - resolve succeeded, the string is not empty and not equal to the key → resolve value (localized).
    /// - resolve returned null or an empty string or echoed back the key
    ///   (no resource hit ⇒ most localization stacks return the key) → returns the English literal.
    /// </summary>
    public string this[string key, string en]
    {
        get
        {
            var value = _resolve?.Invoke(key);
            if (string.IsNullOrEmpty(value) || value == key)
            {
                return en;
            }

            return value;
        }
    }

    /// <summary>
    /// Replaces each placeholder <c>{name}</c> in the template with its value, formatted with the invariant culture.
    /// </summary>
    public static string Fill(string template, params (string Name, object Value)[] args)
    {
        var s = template;
        foreach (var (name, value) in args)
        {
            s = s.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        return s;
    }
}
