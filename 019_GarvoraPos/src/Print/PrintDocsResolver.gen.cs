/*
 * Records here hold one document kind's effective print settings, the resolved result that pairs
 * them with a per-value source map, and the optional workspace, device, one-time and appearance
 * inputs for the resolver. The effective record can build a kitchen layout from bundled defaults
 * plus its own v2 overlay, and can serialize itself to a JsonObject.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>Effective configuration for one document kind after layering.</summary>
public sealed record PrintDocEffective(string Kind, bool Enabled, PrintDocPrinter Printer, int Copies, PrintDocFont Font, int Rotate, string Header, string Footer, IReadOnlyDictionary<string, PrintDocTextBlock> ByChannel, PrintDocImageRefs Images, PrintDocLang Lang, IReadOnlyDictionary<string, bool> Blocks, IReadOnlyList<string> AutoOn, PrintDocsPaper Paper, int? FeedBottom = null, PrintDocV2Settings? V2 = null)
{
    /// <summary>
    /// A missing V2 falls back to the shared empty settings, so callers never have to null-check
    /// it.
    /// </summary>
    public PrintDocV2Settings V2Fields => V2 ?? PrintDocV2Settings.Empty;

    public PrintDocKitchen KitchenLayout()
    {
        // Every kitchen field starts from the bundled catalog's KitchenToday values, read through
        // the StrOf and BoolOf helpers.
        var bundled = PosPrintDocCatalog.Current.V2.KitchenToday;
        var baseline = new PrintDocKitchen(
            PosPrintDocs.StrOf(bundled["sort"]),
            PosPrintDocs.StrOf(bundled["split"]),
            PosPrintDocs.BoolOf(bundled["mergeSame"]),
            PosPrintDocs.BoolOf(bundled["cutByCourse"]),
            PosPrintDocs.StrOf(bundled["changes"]),
            PosPrintDocs.BoolOf(bundled["count"]),
            PosPrintDocs.StrOf(bundled["modifiers"]));
        var overlay = V2Fields.Kitchen;
        // With no kitchen overlay the bundled baseline is returned as is; otherwise the overlay is
        // merged onto it.
        return overlay is null ? baseline : baseline.Merge(overlay);
    }

    /// <summary>Per-block toggle; unknown ids evaluate to false.</summary>
    public bool Block(string id) => Blocks.TryGetValue(id, out var value) && value;

    public JsonObject ToJson()
    {
        var byChannel = new JsonObject();
        // ByChannel and Blocks are copied entry by entry into fresh JsonObjects so that each block
        // is written in its own JSON form.
        foreach (var (channelKey, block) in ByChannel)
        {
            byChannel[channelKey] = block.ToJson();
        }

        var blocks = new JsonObject();
        foreach (var (blockId, enabled) in Blocks)
        {
            blocks[blockId] = enabled;
        }

        var node = new JsonObject
        {
            ["kind"] = Kind,
            ["enabled"] = Enabled,
            ["printer"] = Printer.ToJson(),
            ["copies"] = Copies,
            ["font"] = Font.ToJson(),
            ["rotate"] = Rotate,
            ["header"] = Header,
            ["footer"] = Footer,
            ["byChannel"] = byChannel,
            ["images"] = Images.ToJson(),
            ["lang"] = Lang.ToJson(),
            ["blocks"] = blocks,
            ["auto"] = new JsonObject { ["on"] = new JsonArray(AutoOn.Select(e => (JsonNode?)e).ToArray()) },
        };
        if (Paper is not null)
        {
            node["paper"] = Paper.ToJson();
        }

        // The feedBottom key is written only when a value is set, so a null FeedBottom leaves it
        // out of the output.
        if (FeedBottom is { } feed)
        {
            node["feedBottom"] = feed;
        }

        // V2 fields are written last, into the node that already holds the base keys.
        V2Fields.PutFields(node);
        return node;
    }
}

/// <summary>Resolved configuration for a single document kind, with the source of each value.</summary>
public sealed record PrintDocResolved(
    PrintDocEffective Effective,
    IReadOnlyDictionary<string, string> Provenance);

/// <summary>Context values supplied to <see cref="PrintDocsResolver"/>.</summary>
public sealed record PrintDocResolveContext(
    string? WorkspaceId = null,
    string? DeviceId = null,
    JsonObject? OneTime = null,
    JsonObject? Appearance = null);
