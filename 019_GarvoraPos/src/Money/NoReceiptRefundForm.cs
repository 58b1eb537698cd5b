namespace Garvora.Pos.Money;

/// <summary>Everything on the No-Receipt Refund screen, in one record.</summary>
public sealed record NoReceiptRefundForm
{
    public IReadOnlyList<NoReceiptLine> Lines { get; init; } = Array.Empty<NoReceiptLine>();
    public string Query { get; init; } = "";
    public ReceiptPayMethod Method { get; init; }
    /// <summary>
    /// Defaults to true, so returned goods are restocked unless this is cleared.
    /// </summary>
    public bool Restock { get; init; } = true;
    public string Reason { get; init; } = "";
    public bool NeedsSenior { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public string Currency { get; init; } = "";
    /// <summary>The catalogue drilled into, in drill order — empty at top level.</summary>
    public IReadOnlyList<NoReceiptCatalogItem> Catalog { get; init; } = Array.Empty<NoReceiptCatalogItem>();
    public int NextKey { get; init; } = 1;
    public string? OpBase { get; init; }
    public string? OpSig { get; init; }
    public NoReceiptProgress? Progress { get; init; }
    /// <summary>
    /// Null until OpBase is set and non-empty. OpBase "7f3a" gives "rfn_7f3a", so the id changes
    /// only when OpBase does.
    /// </summary>
    public string? OpId => OpBase is { Length: > 0 } b ? "rfn_" + b : null;
}
