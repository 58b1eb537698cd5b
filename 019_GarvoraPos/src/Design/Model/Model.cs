using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>A tile's resolved place in the pad grid.</summary>
public sealed record PosPadCell(string Id, int Row, int Col, int Span)
{
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["row"] = Row,
        ["col"] = Col,
        ["span"] = Span
    };
}

/// <summary>A button look: size, icon and label.</summary>
public sealed record PosButtonLook(string Size, string Icon, string Label);

/// <summary>
/// The 'pad' band, resolved: every tile already laid out in grid space.
/// <c>Overflow</c> lists the tiles that did not fit.
/// </summary>
public sealed record PosDesignPad(
    JsonObject Pad,
    IReadOnlyList<PosPadCell> Cells,
    IReadOnlyList<string> Overflow);

/// <summary>
/// A screen part's design, resolved.
/// </summary>
public sealed record PosScreenDesign(
    string PartKey,
    JsonObject Part,
    PosDesignResolved Legacy,
    IReadOnlyDictionary<string, List<string>> Zones, // zone name → tile ids, in order
    IReadOnlyCollection<string> Hidden,              // tile ids hidden on this part
    JsonObject Design,
    IReadOnlyList<KeyValuePair<string, PosCustomButton>> Buttons,
    IReadOnlyList<KeyValuePair<string, string>> ButtonProblems,
    PosDesignPad Pad,
    IReadOnlyList<KeyValuePair<string, PosResolvedListView>> Lists,
    int? CatalogRev)
{
    /// <summary>A button's saved look, exactly as stored. <c>null</c> when it has none.</summary>
    public PosButtonLook Look(string id)
    {
        // A missing "looks" object, a missing id, or an entry that is not a JSON object all give
        // null.
        var raw = Design["looks"]?[id] as JsonObject;
        return raw == null ? null : new PosButtonLook(PosDesignJson.Str(raw["size"]), PosDesignJson.Str(raw["icon"]), PosDesignJson.Str(raw["label"]));
    }

    /// <summary>
    /// Only a stored value of exactly 2 reports true.
    /// </summary>
    public bool PadSpan2(string id) => PosDesignJson.Int(Design["padSpan"]?[id]) == 2;

    /// <summary>
    /// A missing id yields the default pair, whose Value is null. With duplicate ids, the first
    /// entry wins. The same holds for List.
    /// </summary>
    public PosCustomButton Button(string id) => Buttons.FirstOrDefault(b => b.Key == id).Value;
    public PosResolvedListView List(string id) => Lists.FirstOrDefault(l => l.Key == id).Value;

    /// <summary>
    /// An unknown zone gives a new empty list rather than null, so callers can iterate without
    /// checking.
    /// </summary>
    public IReadOnlyList<string> Order(string zone) => Zones.GetValueOrDefault(zone) ?? new List<string>();
}
