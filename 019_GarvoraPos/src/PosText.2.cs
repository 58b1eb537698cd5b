using System.Globalization;

namespace Garvora.Pos;

/// <summary>
/// POS copy resolution. <c>POS.*</c> keys resolve through the live server
/// language catalog wherever it has them and fall back to the literal English
/// here. One shape, used across slices: the fallback is the caller's literal
/// next to the emitted key (<c>pt["key", "English"]</c>), so when a key is
/// missing everything simply stays English — never a bare key.
/// </summary>
public sealed class PosText(Func<string, string?>? resolve = null)
{
    public static PosText En { get; } = new();

    /// Live value for <paramref name="key"/>, else <paramref name="en"/>.
    public string this[string key, string en]
    {
        get
        {
            var value = resolve?.Invoke(key);
            // A catalogue that echoes the key back, or gives null or empty, counts as missing, so
            // the screen shows the English literal and never a bare key.
            return string.IsNullOrEmpty(value) || value == key ? en : value;
        }
    }

    /// Fills <c>{name}</c> placeholders. Named, never positional — stored
    /// catalog copy is reordered by translators. Every server catalog value
    /// is a plain template: format specifiers like <c>{Count:N0}</c> are not
    /// supported, and would leak the formatting into the rendered text.
    public static string Fill(string template, params (string Name, object? Value)[] args)
    {
        var s = template;
        // Replacement runs in argument order on the growing string, so a value that itself
        // contains a later "{name}" gets filled too. A null value becomes an empty string.
        foreach (var (name, value) in args)
            s = s.Replace("{" + name + "}",
                Convert.ToString(value, CultureInfo.InvariantCulture));
        return s;
    }
}
