namespace Garvora.Business.Shop;

/// <summary>Result of matching a scanned barcode.</summary>
public abstract record ScanOutcome
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records below, so a switch over them
    /// is complete.
    /// </summary>
    private ScanOutcome() { }

    /// <summary>A plain-barcode match; Name is the item added.</summary>
    public sealed record Added(string Name) : ScanOutcome;

    /// <summary>A weighted EAN-13 barcode matched.</summary>
    public sealed record Weighted : ScanOutcome
    {
        /// <summary>
        /// Carries no data, so one shared instance serves every weighted match.
        /// </summary>
        public static readonly Weighted Instance = new();
    }

    /// <summary>The scanned code matched nothing.</summary>
    public sealed record NotFound(string Code) : ScanOutcome;
}
