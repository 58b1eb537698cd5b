namespace Garvora.Tsd.Cells;

/// <summary>The outcome of checking a scanned cell code against the storage system (spec §8.3).</summary>
public abstract record CellCheck
{
    /// <summary>
    /// The private constructor keeps the nested records as the only possible outcomes.
    /// </summary>
    private CellCheck() { }

    /// <summary>Active and of this warehouse.</summary>
    public sealed record Ok(string Code) : CellCheck;

    /// <summary>Of another warehouse.</summary>
    public sealed record OtherWarehouse(string WarehouseId) : CellCheck;

    /// <summary>Unknown in the storage system.</summary>
    public sealed record Unknown(string Code) : CellCheck;
}

/// <summary>Cell label handling (spec §8.3), offline-capable via the defs the scanner holds.</summary>
public static class CellLabels
{
    /// <summary>Check a decoded cell code. <paramref name="labelWarehouseId"/> is set for a
    /// label in the typed <c>TSDC:</c> form — another warehouse is then definite.</summary>
    public static CellCheck Check(CellsView view, string warehouseId, string? labelWarehouseId, string code)
    {
        // A typed label's warehouse is checked before the defs, so a foreign label is reported
        // even when the defs would not know the code.
        if (labelWarehouseId is not null && labelWarehouseId != warehouseId)
            return new CellCheck.OtherWarehouse(labelWarehouseId);

        // Empty defs mean "nothing known to check against" — not the rest of the world (§8.3).
        if (view.IsEmpty) return new CellCheck.Ok(code);
        // Only an active code in non-empty defs counts as Ok; anything else is Unknown.
        return view.Active(code) ? new CellCheck.Ok(code) : new CellCheck.Unknown(code);
    }

    /// <summary>
    /// The typed label form — <c>TSDC:WH001:C-07</c> — that carries the warehouse in the label
    /// itself, so another warehouse is definite even where the defs are unknown. Null for the
    /// bare form.
    /// </summary>
    public static (string Warehouse, string Code)? Typed(string text)
    {
        var t = text.Trim();
        if (!t.StartsWith("TSDC:", StringComparison.Ordinal)) return null;
        var rest = t["TSDC:".Length..];
        var idx = rest.IndexOf(':');
        // Rejects an empty warehouse ("TSDC::C-07") or empty code ("TSDC:WH001:"). The split is at
        // the first colon, so "TSDC:WH001:A:1" gives warehouse "WH001" and code "A:1".
        if (idx <= 0 || idx == rest.Length - 1) return null;
        return (rest[..idx], rest[(idx + 1)..]);
    }
}
