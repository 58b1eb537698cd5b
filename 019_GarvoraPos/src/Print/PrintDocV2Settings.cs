using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Print;

/// <summary>
/// device-print/2 document defaults. Codes are the print code units (kind + data). A null/Empty value
/// means "unspecified → framework default". Blocks are kept on the settings but not written by PutFields.
/// </summary>
public sealed record PrintDocV2Settings
{
    public static readonly PrintDocV2Settings Empty = new();

    public IReadOnlyList<PrintCode>? Codes { get; init; }
    public bool? Markup { get; init; }
    public int? FeedTop { get; init; }
    public PrintDocFallback? Fallback { get; init; }
    public PrintDocAutoWhen? AutoWhen { get; init; }
    public int? PrepLead { get; init; }
    public bool? Beep { get; init; }
    public bool? Drawer { get; init; }
    public string? Cut { get; init; }
    public PrintDocKitchen? Kitchen { get; init; }
    public IReadOnlyList<KeyValuePair<string, bool>>? Blocks { get; init; }

    /// <summary>
    /// A Kitchen that is present but itself empty still makes this false.
    /// </summary>
    public bool IsEmpty => Codes is null && Markup is null && FeedTop is null && Fallback is null
        && AutoWhen is null && PrepLead is null && Beep is null && Drawer is null && Cut is null
        && Kitchen is null && Blocks is null;

    /// <summary>
    /// Only non-null fields are written, overwriting keys already in o. Other keys are left alone,
    /// and Blocks is never written.
    /// </summary>
    public void PutFields(JsonObject o)
    {
        // An empty list still writes "codes": [], which differs from leaving codes unspecified.
        if (Codes is not null)
            o["codes"] = new JsonArray([.. Codes.Select(static c => (JsonNode)c.ToJson())]);
        // False is written too, because only null means unspecified.
        if (Markup is bool mu) o["markup"] = mu;
        if (FeedTop is int ft) o["feedTop"] = ft;
        if (Fallback is not null) o["fallback"] = Fallback.ToJson();
        if (AutoWhen is not null) o["autoWhen"] = AutoWhen.ToJson();
        if (PrepLead is int pl) o["prepLead"] = pl;
        if (Beep is bool bp) o["beep"] = bp;
        if (Drawer is bool dr) o["drawer"] = dr;
        if (Cut is not null) o["cut"] = Cut;
        if (Kitchen is not null) o["kitchen"] = Kitchen.ToJson();
    }
}

/// <summary>One print code unit (kind + data) with optional module, caption and alignment.</summary>
public sealed record PrintCodeExpanded(string Kind, string? Data, int? Module = null, string? Caption = null, string? Align = null);

/// <summary>
/// device-print/2 fallback printer, written as doc.fallback = { deviceId, bridgeId?, name? }.
/// </summary>
public sealed record PrintDocFallback(string DeviceId, string? BridgeId = null, string? Name = null)
{
    public JsonObject ToJson()
    {
        // deviceId is always written; the other keys only when set.
        var o = new JsonObject { ["deviceId"] = DeviceId };
        if (BridgeId is not null) o["bridgeId"] = BridgeId;
        if (Name is not null) o["name"] = Name;
        return o;
    }
}

/// <summary>
/// Kitchen-route defaults, written as doc.kitchen = { sort, split, changes, modifiers, mergeSame,
/// cutByCourse, count }. Merge lets the values of the given options win over these.
/// </summary>
public sealed record PrintDocKitchen(
    string? Sort = null, string? Split = null,
    bool? MergeSame = null, bool? CutByCourse = null, string? Changes = null, bool? Count = null,
    string? Modifiers = null)
{
    /// <summary>
    /// Record value equality against an all-null instance, so an empty kitchen would still be
    /// written as "kitchen": {}.
    /// </summary>
    public bool IsEmpty => this == new PrintDocKitchen();

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Sort is not null) o["sort"] = Sort;
        if (Split is not null) o["split"] = Split;
        if (Changes is not null) o["changes"] = Changes;
        if (Modifiers is not null) o["modifiers"] = Modifiers;
        if (MergeSame is bool ms) o["mergeSame"] = ms;
        if (CutByCourse is bool cc) o["cutByCourse"] = cc;
        if (Count is bool c) o["count"] = c;
        return o;
    }

    /// <summary>
    /// Values set in over win and its nulls keep this value, so a merge can override but never
    /// clear. Example: this Count=true, over Count=false gives false; over Sort=null keeps this
    /// Sort.
    /// </summary>
    public PrintDocKitchen Merge(PrintDocKitchen over) => new(
        over.Sort ?? Sort, over.Split ?? Split,
        over.MergeSame ?? MergeSame, over.CutByCourse ?? CutByCourse, over.Changes ?? Changes,
        over.Count ?? Count, over.Modifiers ?? Modifiers);
}
