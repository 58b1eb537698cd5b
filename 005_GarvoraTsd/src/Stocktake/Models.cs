using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Print;
using Garvora.Scan;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Stocktake;

namespace Garvora.Tsd.Stocktake;

/// <summary>A product's tally of a box batch.</summary>
public sealed record BoxTally(string ProductId, int Boxes, double? PerBox, double? Qty, IReadOnlyList<string>? Ssccs = null)
{
    /// <summary>The SSCCs of the boxes in this tally; empty when there are none.</summary>
    public IReadOnlyList<string> SsccList => Ssccs ?? [];
}

/// <summary>Resolution of a code batch against the catalog.</summary>
public sealed record BoxResult(IReadOnlyList<BoxTally> Tallies, IReadOnlyList<string> Unresolved, int SsccWithoutProduct, IReadOnlyDictionary<string, IReadOnlyList<string>>? Codes = null)
{
    /// <summary>The codes, or an empty map when there are none.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> CodeMap => Codes ?? new Dictionary<string, IReadOnlyList<string>>();
}
