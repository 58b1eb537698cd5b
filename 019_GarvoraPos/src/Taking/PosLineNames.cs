using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>Re-resolves a ticket's display NAMES (item name, option names, combo selection names) to the
/// device's current name languages. Nothing but those names is changed.
///
/// Option keys are the names bag's: "group:id" for a picked option and the bare id otherwise; the part
/// after the colon is the option id looked up in the names.</summary>
public static class PosLineNames
{
    /// <summary>Same instance when nothing changed. <paramref name="menu"/> = current catalog names,
    /// <paramref name="previous"/> = names before the latest refresh; both also count as known names.</summary>
    public static IReadOnlyList<TicketLine> Localize(IReadOnlyList<TicketLine> lines,
        PosMenuNameSnapshot? menu, PosMenuNameSnapshot? previous, MenuNames names, string locale)
    {
        // There is nothing to resolve against, so the same list instance is returned. A previous
        // snapshot alone does not count.
        if (lines.Count == 0 || (menu is null && names.Items.Count == 0 && names.Options.Count == 0)) return lines;

        List<TicketLine>? copy = null;
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var loc = Localize(line, menu, previous, names, locale);
            // The copy starts at the first changed line, with the earlier lines copied unchanged.
            // From then on, every line is added, changed or not.
            if (!ReferenceEquals(loc, line) || copy is not null)
            {
                copy ??= [.. lines.Take(i)];
                copy.Add(loc);
            }
        }
        return copy ?? lines;
    }

    public static TicketLine Localize(TicketLine line, PosMenuNameSnapshot? menu,
        PosMenuNameSnapshot? previous, MenuNames names, string locale)
    {
        string name = ItemName(line.ItemId, line.Name, menu, previous, names);

        Dictionary<string, string>? optionNames = null;
        foreach (var (key, stored) in line.OptionNames)
        {
            int colon = key.IndexOf(':');
            // A "group:id" key becomes the id after the first colon, so an id may itself contain
            // colons. A key with no colon is the id.
            string optionId = colon >= 0 ? key[(colon + 1)..] : key;
            // The current menu snapshot takes priority over the names bag. With no usable current
            // name, the stored text stays.
            string? current = menu?.Option(line.ItemId, optionId) ?? names.Options.GetValueOrDefault(optionId);
            if (string.IsNullOrWhiteSpace(current)) continue;
            // The known names can include nulls from missing snapshots. Prefixed skips blank ones.
            var known = names.KnownOptionNames(optionId).Append(menu?.Option(line.ItemId, optionId))
                .Append(previous?.Option(line.ItemId, optionId));
            string prefix = line.ModifierPrefixes.GetValueOrDefault(key) ?? "";
            string shown = prefix.Length == 0 ? ShownName.Of(stored, current, known)
                : Prefixed(stored, current, prefix, known, locale);
            // Only an actual change copies the option dictionary, so an unchanged line keeps
            // sharing the original.
            if (shown == stored) continue;
            optionNames ??= new Dictionary<string, string>(line.OptionNames);
            optionNames[key] = shown;
        }

        // Combo selections are re-resolved by their own item id.
        List<OrderComboSelection>? combos = null;
        for (int i = 0; i < line.ComboSelections.Count; i++)
        {
            var combo = line.ComboSelections[i];
            if (string.IsNullOrWhiteSpace(combo.Name)) continue;
            string current = ItemName(combo.ItemId, combo.Name, menu, previous, names);
            if (current == combo.Name) continue;
            (combos ??= [.. line.ComboSelections])[i] = combo with { Name = current };
        }

        // The same instance is returned when nothing changed, which lets the list overload detect
        // changes by reference.
        if (name == line.Name && optionNames is null && combos is null) return line;
        return line with { Name = name, OptionNames = optionNames ?? line.OptionNames, ComboSelections = combos ?? line.ComboSelections };
    }

    /// <summary>An item's display name in this device's language, over whatever its name field holds.
    /// The current and previous snapshot names count as known names, like <see cref="ShownName"/>'s
    /// other known names.</summary>
    public static string ItemName(string itemId, string stored, PosMenuNameSnapshot? menu,
        PosMenuNameSnapshot? previous, MenuNames names)
    {
        string? current = menu?.Item(itemId) ?? names.Items.GetValueOrDefault(itemId);
        return ShownName.Of(stored, current,
            names.KnownItemNames(itemId).Append(menu?.Item(itemId)).Append(previous?.Item(itemId)));
    }

    /// <summary>A prefixed option name in the target locale's prefix form. An exact hit of a known name
    /// labelled in any locale is required first; otherwise the stored text stays.</summary>
    private static string Prefixed(string stored, string current, string prefix, IEnumerable<string> known, string locale)
    {
        // Each known name is labelled with the prefix in every locale's form and compared to the
        // trimmed stored text. The first exact match re-labels the current name in the target
        // locale.
        string value = stored.Trim();
        foreach (string name in known)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            foreach (var form in ModifierPrefixWords.Locales)
                if (ModifierPrefixWords.Label(name.Trim(), prefix, form) == value)
                    return ModifierPrefixWords.Label(current.Trim(), prefix, locale);
        }
        return stored;
    }
}
