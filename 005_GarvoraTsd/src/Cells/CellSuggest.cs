/*
 * Builds placement suggestions for a quantity of one product: active cells that already hold it,
 * then empty putaway cells taken from the route.
 */
namespace Garvora.Tsd.Cells;

/// <summary>
/// Positioning suggestions: cells where the product already is first (goods
/// stay together), then empty putaway cells along the route, those in the
/// same zones first.
/// </summary>
public sealed record CellSuggestion(string Code, SuggestKind Kind, double Here, double Occupancy, bool OverCapacity);

public static class CellSuggest
{
    public static IReadOnlyList<CellSuggestion> ForProduct(CellsView view, string productId, double qty,
        string? exclude = null, int maxHas = 4, int maxEmpty = 3)
    {
        // A cell is over capacity only when it has a capacity and its occupancy plus qty exceeds
        // it; cells without a capacity never are.
        bool overCap(string code) => view.Cells.GetValueOrDefault(code)?.Capacity is { } cap
                                     && view.Occupancy(code) + qty > cap + 1e-9;
        var has = view.CellsOf(productId).Where(c => view.Active(c.Code) && c.Code != exclude).Take(maxHas)
            .Select(c => new CellSuggestion(c.Code, SuggestKind.HasProduct, c.Qty, view.Occupancy(c.Code), overCap(c.Code)))
            .ToList();
        var zones = has.Select(h => view.Cells.GetValueOrDefault(h.Code)?.Zone).Where(z => z != null).ToHashSet();
        var hasCodes = has.Select(h => h.Code).ToHashSet();
        // Empty cells keep route order, except that the stable OrderBy moves cells in a zone of a
        // has-product cell ahead. Excluded cells and cells already suggested are skipped.
        var empties = view.Route()
            .Where(c => CellInfo.PutawayTypes.Contains(c.Type) && c.Code != exclude && !hasCodes.Contains(c.Code)
                        && view.Occupancy(c.Code) <= 1e-9 && !overCap(c.Code))
            .OrderBy(c => zones.Contains(c.Zone) ? 0 : 1).Take(maxEmpty)
            .Select(c => new CellSuggestion(c.Code, SuggestKind.Empty, 0, 0, false));
        return has.Concat(empties).ToList();
    }
}
