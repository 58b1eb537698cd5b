namespace Garvora.Tsd.Stocktake;

/// <summary>Parsed box/logistic code.</summary>
public abstract record BoxCode
{
    /// <summary>
    /// The private constructor limits subtypes to the nested records, so a switch over the four
    /// cases is complete.
    /// </summary>
    private BoxCode() { }

    /// <summary>GTIN-based box code.</summary>
    public sealed record Gtin(string Raw, string Gtin14, string? InnerGtin, bool UnitLevel) : BoxCode;

    /// <summary>SSCC.</summary>
    public sealed record Sscc(string Code) : BoxCode;

    /// <summary>Content line: GTIN and count.</summary>
    public sealed record Content(string GtinCode, long Count) : BoxCode;

    /// <summary>Neither pattern (raw kept for display).</summary>
    public sealed record Other(string Raw) : BoxCode;
}
