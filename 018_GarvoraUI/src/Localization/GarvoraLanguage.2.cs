using System;
using System.Globalization;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace Garvora.UI.Localization;

/// <summary>
/// The Garvora UI language engine: resolves the active supported language from a stored
/// <see cref="Override"/> or, otherwise, the Windows <see cref="System"/> UI language.
/// </summary>
/// <remarks>
/// <para>
/// The language set is the catalogue in <see cref="GarvoraLanguages.All"/>. Resolution precedence:
/// <see cref="Override"/> (a supported, stored language) → the Windows <see cref="System"/> UI
/// language → <c>en</c>. Codes are folded by <see cref="Key(string?)"/> (region stripped, legacy
/// aliases mapped) before they are matched against the catalogue.
/// </para>
/// <para>
/// <b>RtL</b> follows a fixed list (<see cref="IsRightToLeft(string?)"/>: ar, fa, he, ur).
/// </para>
/// </remarks>
public static class GarvoraLanguage
{
    /// <summary>Raised when <see cref="Current"/> changes (override set/reset, or a new system source).</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Only ever holds a catalogue code or null, since SetOverride stores the result of Of.
    /// </summary>
    private static string? _override;
    /// <summary>
    /// Read lazily on every call, so a change of CurrentUICulture is picked up without resetting
    /// the source; SetSystemSource replaces it, e.g. for tests.
    /// </summary>
    private static Func<string> _system = () => global::System.Globalization.CultureInfo.CurrentUICulture.Name;

    /// <summary>The lower-case language key of a locale or code ("de-DE" → "de"), with legacy aliases folded; "" for null or blank input.</summary>
    public static string Key(string? localeOrCode)
    {
        if (string.IsNullOrWhiteSpace(localeOrCode))
            return "";

        var code = localeOrCode.Trim().ToLowerInvariant();
        // Both '-' and '_' count as separators, so "pt_BR" and "pt-BR" both fold to "pt".
        var separator = code.IndexOfAny(new[] { '-', '_' });
        if (separator >= 0)
            code = code.Substring(0, separator);

        // Aliases are folded after the region is stripped, so "iw-IL" also becomes "he" and
        // "nb-NO" becomes "no".
        return code switch
        {
            "iw" => "he",
            "in" => "id",
            "nb" or "nn" => "no",
            "ge" => "ka",
            _ => code,
        };
    }

    /// <summary>The supported language for a locale or code, or <c>null</c> when it is blank or not in the catalogue.</summary>
    public static GarvoraLanguageInfo? Of(string? localeOrCode)
    {
        var key = Key(localeOrCode);
        // An empty key skips the catalogue search, so blank input never matches an entry whose
        // code is empty.
        return key.Length == 0 ? null : Array.Find(GarvoraLanguages.All, l => l.Code == key);
    }

    /// <summary>The stored language override, or <c>null</c> to follow the system.</summary>
    public static string? Override => _override;

    /// <summary>The supported code of the system UI language, or <c>en</c>.</summary>
    public static string System => Of(_system())?.Code ?? "en";

    /// <summary>The active language code: the override, otherwise the system language.</summary>
    public static string Current => _override ?? System;

    /// <summary>The active language, or the first catalogue entry.</summary>
    public static GarvoraLanguageInfo CurrentInfo => Of(Current) ?? GarvoraLanguages.All[0];

    /// <summary>Whether a language is written right to left.</summary>
    public static bool IsRightToLeft(string? code)
        => Key(code) is "ar" or "fa" or "he" or "ur";

    /// <summary>Whether the active language is written right to left.</summary>
    public static bool CurrentIsRightToLeft => IsRightToLeft(Current);

    /// <summary>The culture for the active language's tag, or the invariant culture when the tag is unknown.</summary>
    public static CultureInfo Culture
    {
        get
        {
            try
            {
                // The tag comes from the catalogue and may not name a culture the OS knows; the
                // fallback keeps this getter from throwing.
                return CultureInfo.GetCultureInfo(CurrentInfo.Tag);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }

    /// <summary>Stores a language override (an unsupported or blank value resets to the system language).</summary>
    public static void SetOverride(string? localeOrCode)
    {
        // Capturing the resolved language before the change means the event fires only when the
        // effective language differs: overriding to the current system language raises nothing.
        var previous = Current;
        _override = Of(localeOrCode)?.Code;
        if (previous != Current)
            Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Replaces the source of the system UI language.</summary>
    public static void SetSystemSource(Func<string> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Same rule as SetOverride: with an override in place, swapping the system source never
        // changes Current and raises no event.
        var previous = Current;
        _system = source;
        if (previous != Current)
            Changed?.Invoke(null, EventArgs.Empty);
    }
}
