using System.Collections.Generic;
using Garvora.Scan.Classify;

namespace Garvora.Tsd;

/// <summary>
/// The outcome of classifying one raw barcode scan.
/// A scan either matches a catalog product (<see cref="Product"/>),
/// matches several products (<see cref="Ambiguous"/>), matches none
/// (<see cref="Unknown"/>), is a workshop label (<see cref="Label"/>),
/// or is a malformed code (<see cref="Invalid"/>).
/// Every case carries the <see cref="ScanClass"/> the scan was
/// classified as.
/// </summary>
public abstract record CodeMatch
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these five cases is complete unless a new case is added here.
    /// </summary>
    private CodeMatch()
    {
    }

    /// <summary>The classification of the scan that produced this match.</summary>
    public abstract ScanClass Scan { get; }

    /// <summary>A raw product code that matched exactly one product.</summary>
    public sealed record Product(
        TsdProduct Item,
        double? Qty,
        string? MarkingCode,
        ScanClass ScanClass) : CodeMatch
    {
        /// <summary>
        /// Each case stores the class in its own positional ScanClass and exposes it through Scan,
        /// so callers read the base property without knowing the case.
        /// </summary>
        public override ScanClass Scan => ScanClass;
    }

    /// <summary>More than one product matched this raw product code.
    /// Never silently pick one.</summary>
    public sealed record Ambiguous(
        IReadOnlyList<TsdProduct> Products,
        ScanClass ScanClass) : CodeMatch
    {
        /// <summary>
        /// Record equality on Products compares the list reference, not its elements, so two
        /// equal-looking matches may differ.
        /// </summary>
        public override ScanClass Scan => ScanClass;
    }

    /// <summary>A scan with no catalog match.</summary>
    public sealed record Unknown(
        string Code,
        ScanClass ScanClass) : CodeMatch
    {
        public override ScanClass Scan => ScanClass;
    }

    /// <summary>Workshop-mode scan — a workshop label,
    /// classified without a catalog query.</summary>
    public sealed record Label(ScanClass ScanClass) : CodeMatch
    {
        public override ScanClass Scan => ScanClass;
    }

    /// <summary>A scan that does not yield a usable product or
    /// workshop identifier — malformed, truncated, or otherwise
    /// unrecognizable.</summary>
    public sealed record Invalid(ScanClass ScanClass) : CodeMatch
    {
        public override ScanClass Scan => ScanClass;
    }
}
