using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// The menu's own names for the things a copy records: items — what a category's
/// fixed things are called in the menu's locale — and options — the modifier
/// names, which may differ per locale.
/// <para>
/// <paramref name="Items"/> is what the menu says in its current locale, while
/// <see cref="ItemTranslations"/> holds the spellings per locale, so a copy
/// recorded in another language can still be recognised. Missing ids fall back
/// to the id.
/// </para>
/// </summary>
public sealed record MenuNames(
    IReadOnlyDictionary<string, string> Items,
    IReadOnlyDictionary<string, string> Options)
{
    /// <summary>
    /// One shared empty instance is the default for every translation map, and it is only exposed
    /// read-only.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> NoTranslations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>();

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ItemTranslations { get; init; } = NoTranslations;

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> OptionTranslations { get; init; } = NoTranslations;

    // The names a holder's data carried for things under an id before they were
    // renamed, so a stored old name is still recognised as the same thing.
    private static readonly IReadOnlyDictionary<string, string> NoNames = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> ItemBaseNames { get; init; } = NoNames;

    public IReadOnlyDictionary<string, string> OptionBaseNames { get; init; } = NoNames;

    /// <summary>
    /// The menu's own names of its modifier groups, per group id and locale.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> GroupTranslations { get; init; } = NoTranslations;

    /// <summary>
    /// With every map empty, ShownItem yields the stored name, or else the id.
    /// </summary>
    public static MenuNames Empty { get; } = new(new Dictionary<string, string>(), new Dictionary<string, string>());

    /// <summary>
    /// The translation of a name for <paramref name="locale"/> — <c>null</c> when
    /// there is none. Cascade: the exact locale (trimmed) ⇒ any translation of the
    /// same language (<c>pt-BR</c> ⇒ <c>pt</c> ⇒ <c>pt-PT</c>; an area is written
    /// with a hyphen or an underscore) ⇒ <c>null</c>.
    /// </summary>
    public static string? Translation(IReadOnlyDictionary<string, string>? translations, string? locale)
    {
        // Null, empty or blank input yields no translation rather than an exception.
        if (translations is null || translations.Count == 0 || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        // This lookup uses the locale as given and the dictionary's own comparer. An exact entry
        // whose value is blank falls through to the language scan.
        if (translations.TryGetValue(locale, out var exact) && !string.IsNullOrWhiteSpace(exact))
        {
            return exact.Trim();
        }

        // Both sides go through BaseLang, so case and separator don't matter: "PT_br" and "pt-BR"
        // both reduce to "pt".
        var language = BaseLang(locale);
        // The first same-language match in the dictionary's enumeration order wins, so a bare "pt"
        // entry gets no priority over "pt-PT". Blank values are skipped.
        foreach (var (kind, value) in translations)
        {
            if (BaseLang(kind) == language && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// The language of a locale: <c>pt-BR</c> ⇒ <c>pt</c>,
    /// <c>fr_CA</c> ⇒ <c>fr</c>, <c>en</c> ⇒ <c>en</c>. Sub-tag separators may be
    /// a hyphen or an underscore.
    /// </summary>
    public static string BaseLang(string? locale) =>
        (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];

    /// <summary>
    /// Everything an item id has been called — its current name, the base-name
    /// fallback, and its translations, in that order.
    /// </summary>
    public IEnumerable<string> KnownItemNames(string id) =>
        Known(id, Items, ItemBaseNames, ItemTranslations);

    public IEnumerable<string> KnownOptionNames(string id) =>
        Known(id, Options, OptionBaseNames, OptionTranslations);

    /// <summary>
    /// This is a lazy iterator: the dictionaries are read on each enumeration, not here. A name can
    /// repeat across the three sources, which is harmless because IsKnown only tests membership.
    /// </summary>
    private static IEnumerable<string> Known(string id,
        IReadOnlyDictionary<string, string> current,
        IReadOnlyDictionary<string, string> bases,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> translations)
    {
        if (current.TryGetValue(id, out var now))
        {
            yield return now;
        }

        if (bases.TryGetValue(id, out var once))
        {
            yield return once;
        }

        // Every locale's spelling counts, so a copy recorded in another language still maps back
        // to this id.
        if (translations.TryGetValue(id, out var perLocale))
        {
            foreach (var historical in perLocale.Values)
            {
                yield return historical;
            }
        }
    }

    /// <summary>
    /// The name to show for an item: with nothing stored, the menu's current name
    /// or else the id; otherwise the current name when the stored one is one
    /// this data knows for that id, else the stored name.
    /// </summary>
    public string ShownItem(string itemId, string? stored)
    {
        var current = Items.GetValueOrDefault(itemId);
        // A whitespace-only stored name counts as nothing stored.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return current ?? itemId;
        }

        // The known names include the current one, so a stored name equal to it shows the trimmed
        // current name.
        return ShownName.Of(stored, current, KnownItemNames(itemId));
    }

    public string ShownOption(string optionId, string? stored)
    {
        var current = Options.GetValueOrDefault(optionId);
        if (string.IsNullOrWhiteSpace(stored))
        {
            return current ?? optionId;
        }

        return ShownName.Of(stored, current, KnownOptionNames(optionId));
    }

    /// <summary>
    /// The item's name: with nothing stored, the menu's current name or
    /// <c>null</c>, so the caller keeps its own fallback; otherwise
    /// <see cref="ShownItem"/>'s rule.
    /// </summary>
    public string? ShownItemName(string itemId, string? stored) =>
        string.IsNullOrWhiteSpace(stored)
            ? Items.GetValueOrDefault(itemId)
            : ShownItem(itemId, stored);
}
