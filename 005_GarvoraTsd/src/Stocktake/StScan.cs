using Garvora.Scan.Classify;

namespace Garvora.Tsd.Stocktake;

/// <summary>
/// The outcome of classifying one raw scanner line during the stocktake.
/// One scan can yield an item, call for more information (a code or an
/// SSCC that needs a product), offer several readings (ambiguous products),
/// be unreadable (invalid), or be shown as a label for confirmation.
///
/// <para>
/// Exactly one of these shapes is returned. The base constructor is private,
/// so the set of shapes is closed.
/// </para>
/// </summary>
public abstract record StScan
{
    /// <summary>
    /// Being private, this constructor can only be reached from the nested records, so no type
    /// outside StScan can derive from it. A switch over the shapes listed here therefore sees every
    /// case, though the compiler will still ask for a default arm. A new outcome must be added as
    /// another nested record, and every switch that handles StScan must then be updated to cover
    /// it.
    /// </summary>
    private StScan() { }

    /// <summary>
    /// A scan that translated to a known product (and optionally a quantity
    /// and a marking code). <paramref name="Qty"/> is null when the scan left
    /// it unknown. <paramref name="Packs"/> is the number of packs the label
    /// states, counted separately from the units in <paramref name="Qty"/>;
    /// null when the label did not state it. <paramref name="Sscc"/> is the
    /// pack's SSCC where the label carried one; null where no SSCC was read.
    /// </summary>
    public sealed record Item(
        StProduct Product,
        double? Qty,
        string? MarkingCode,
        int? Packs = null,
        string? Sscc = null) : StScan;

    /// <summary>
    /// The label does not translate to a known product — the operator names it.
    /// <paramref name="Code"/> is the code the label carried; null when the
    /// label carried no code.
    /// </summary>
    public sealed record Unknown(string? Code) : StScan;

    /// <summary>
    /// The code reads more than one product — the operator disambiguates.
    /// <paramref name="Names"/> are the distinct product names that were read.
    /// </summary>
    public sealed record Ambiguous(IReadOnlyList<string> Names) : StScan;

    /// <summary>
    /// The label is unclassifiable — nothing to do with the payload.
    /// </summary>
    public sealed record Invalid : StScan;

    /// <summary>
    /// An SSCC was scanned that needs a product before it can be counted.
    /// </summary>
    public sealed record SsccNeedsProduct : StScan;

    /// <summary>A scan shown for confirmation rather than acted on.</summary>
    public sealed record Label(ScanClass Scan) : StScan;
}
