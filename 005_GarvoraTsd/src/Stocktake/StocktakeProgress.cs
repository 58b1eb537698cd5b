using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Tsd.Stocktake;

/// <summary>
/// Pure helpers over in-memory maps; they never modify the inputs.
/// </summary>
public static class StocktakeProgress
{
    /// <summary>Scope products with no counted value yet.</summary>
    public static IReadOnlyList<StProduct> Remaining(IReadOnlyList<StProduct> scopeProducts,
        IReadOnlyDictionary<string, double> counted)
        => scopeProducts.Where(p => !counted.ContainsKey(p.Id)).ToList();

    /// <summary>Counted vs expected (abs tolerance 1e-9), sorted |Δ| desc then name asc (Ordinal).</summary>
    public static IReadOnlyList<StDiscrepancy> Discrepancies(IReadOnlyDictionary<string, double> counted,
        IReadOnlyDictionary<string, double> expected, IReadOnlyDictionary<string, StProduct> products)
    {
        const double Tol = 1e-9;
        // For a counted product missing from the snapshot, id-keyed default.
        return counted.Select(kv =>
        {
            // A product with no snapshot entry is expected as 0, so any nonzero count for it is a
            // discrepancy.
            double exp = expected.GetValueOrDefault(kv.Key);
            bool same = Math.Abs(kv.Value - exp) <= Tol;
            // Matches within tolerance yield null and are filtered out below, so equal counts
            // never appear in the list.
            if (same) return null;
            // Unknown ids still get a row via a bare product so the discrepancy is not silently
            // dropped.
            StProduct p = products.GetValueOrDefault(kv.Key) ?? StProduct.Bare(kv.Key);
            return new StDiscrepancy(p, exp, kv.Value);
        })
            .Where(d => d is not null)
            .Select(d => d!)
            .OrderByDescending(d => Math.Abs(d.Delta))
            .ThenBy(d => d.Product.Name, StringComparer.Ordinal)
            .ToList();
    }
}
