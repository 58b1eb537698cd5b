using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Narrow the catalogue to what the manager asked for:
/// the category picked (or all of it) and a query that matches the
/// item name or the POS code. Lives here, not in the browser host, so
/// the same rules are testable and don't live twice.</summary>
public static class MenuFilter
{
    public static IReadOnlyList<CdnCategory> FilterMenu(
        IReadOnlyList<CdnCategory> categories,
        string? selectedCategoryId,
        string query,
        // The item's full searchable set, name plus SKU, code
        // included, keyed by item id. It is <see cref="Garvora.Core.Models.PosTextSearch.VenueSearchKey"/>'s
        // transliteration, so a letter with no key-matrix slot still lands.
        // Matching the bare name left that out: a code the printer left empty
        // matched no name a clerk could type, and a venue code as long as the
        // item's name was buried. Null keeps the old behaviour where a caller
        // has nothing to pass.
        IReadOnlyDictionary<string, string>? searchIndex = null)
    {
        IReadOnlyList<CdnCategory> category;
        if (selectedCategoryId is not null)
        {
            // An id that matches no category gives an empty list, not the whole catalogue.
            category = [.. categories.Where(c => c.Id == selectedCategoryId)];
        }
        else
        {
            category = categories;
        }

        // A query that normalises to nothing returns the category list unfiltered.
        var q = MenuSearch.Normalize(query);
        if (q.Length == 0)
        {
            return category;
        }

        var result = new List<CdnCategory>();
        foreach (var c in category)
        {
            // The index entry, when present, takes the place of the name. Items missing from it
            // fall back to the normalised name. The POS code must match exactly, not as a
            // substring.
            var items = c.Items.Where(i =>
                (searchIndex?.GetValueOrDefault(i.Id) ?? MenuSearch.Normalize(i.Name)).Contains(q, StringComparison.Ordinal)
                || PosItemCode.Normalize(i.PosCode) == q)
                .ToList();
            // Categories left with no matching items are dropped so the view shows no empty
            // headers.
            if (items.Count > 0)
            {
                result.Add(c with { Items = items });
            }
        }
        return result;
    }
}
