using System.Text.Json.Nodes;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;

namespace Garvora.Orders.Taking;

/// <summary>
/// The awaiter's guest-allergy input, view side: the pure projections the screen and
/// its tests read.
/// </summary>
public static class TicketGuestAllergy
{
    /// <summary>The canonical codes under their labels — comma-joined.</summary>
    public static string Names(IEnumerable<string> codes, string locale)
    {
        // The locale's name table is resolved once for all codes.
        var names = AllergenNames.For(locale);

        // Order and duplicates are kept as given. No codes yields an empty string.
        return string.Join(", ", codes.Select(c => Allergens.Label(c, names)));
    }

    /// <summary>ONE code's label in the given locale.</summary>
    public static string NameOf(string code, string locale) =>
        Allergens.Label(code, AllergenNames.For(locale));

    /// <summary>The chip's display text: the code's emoji, a space, then its
    /// label.</summary>
    public static string ChipText(string code, string locale) =>
        Allergens.EmojiOf(code) + " " + NameOf(code, locale);

    /// <summary>The strip's text: the warning sign and the title, then the allergen
    /// names and the guest's note when there are any. Just the warning and the title
    /// while the guest input is empty.</summary>
    public static string PlaqueText(GuestAllergy value, string title, string locale)
    {
        // Null means the guest input is empty.
        var normalized = GuestAllergies.Normalize(value);

        if (normalized is null)
        {
            return "⚠ " + title;
        }

        var names = Names(normalized.Codes, locale);

        // Example: codes present and a note gives "⚠ title: A, B · «note»". With no codes and only
        // a note there is no colon.
        return "⚠ " + title +
               (names.Length > 0 ? ": " + names : "") +
               (normalized.Note is not null ? " · «" + normalized.Note + "»" : "");
    }

    /// <summary>The badge a catalog tile carries while this guest's entry is active.
    /// Deliberately about the MATCH, not the guest.</summary>
    public static string MarkText(IEnumerable<string> matches, string contains, string locale) =>
        "⚠ " + contains + ": " + Names(matches, locale);

    /// <summary>
    /// The match computed per LINE, not per catalog tile, keyed by line id: a combo
    /// line answers for its own picks as well as for itself. Lines without a match are
    /// left out.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> LineMatches(
        GuestAllergy guestAllergy,
        IEnumerable<TicketLine> lines,
        IEnumerable<CdnMenuItem> menuItems)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var guest = GuestAllergies.Normalize(guestAllergy);

        if (guest is null)
        {
            return result;
        }

        // Keyed by item id. A later menu item with the same id overwrites the earlier one.
        var dish = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        foreach (var item in menuItems)
        {
            dish[item.Id] = GuestAllergies.DishCodes(item.Allergens);
        }

        foreach (var line in lines)
        {
            // Codes from the line's own item and from every combo pick are pooled. Ids not in the
            // menu contribute nothing, and a null id is looked up as "".
            var codes = GuestAllergies.NormalizeCodes(
                new[] { line.ItemId }.Concat(line.ComboSelections.Select(s => s.ItemId))
                    .SelectMany(id => dish.GetValueOrDefault(id ?? "") ?? []));

            var matches = GuestAllergies.Matches(guest, codes);

            if (matches.Count > 0)
            {
                // A repeated LineId keeps only the last line's matches.
                result[line.LineId] = matches;
            }
        }

        return result;
    }

    /// <summary>The menu's items flattened for the match — categorized and
    /// uncategorized alike; none for a missing menu.</summary>
    public static IEnumerable<CdnMenuItem> MenuItems(CdnMenu? menu) =>
        menu is null
            ? Array.Empty<CdnMenuItem>()
            : menu.Categories.SelectMany(c => c.Items).Concat(menu.Uncategorized);

    /// <summary>
    /// The patch body for a guest-allergy edit: <c>guestAllergy</c> (null when the
    /// input is empty) and <c>updatedAt</c>.
    /// </summary>
    public static JsonObject Patch(GuestAllergy? value, string nowIso) => new()
    {
        ["guestAllergy"] = GuestAllergies.ToJson(value),
        ["updatedAt"] = nowIso,
    };
}
