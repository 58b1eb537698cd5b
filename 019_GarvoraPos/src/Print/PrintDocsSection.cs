using System.Text.Json.Nodes;


namespace Garvora.Pos.Print;

/// <summary>
/// The print document layout config, as stored in the `printDocs` section.
///
///   images         { code: image }           images registry
///   docs           { typeCode: settings }    default per document type
///   byWorkspace    { workspaceCode: { docs } }
///   byDevice       { deviceCode: { docs, paper } }
/// </summary>
public sealed record PrintDocsSection(
    IReadOnlyDictionary<string, PrintDocImage> Images,
    IReadOnlyDictionary<string, PrintDocSettings> Docs,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, PrintDocSettings>> ByWorkspace,
    IReadOnlyDictionary<string, PrintDocsDeviceBranch> ByDevice)
{
    /// <summary>The section back to its wire shape.</summary>
    public JsonObject ToJson()
    {
        // Builds a new object each call: a JsonNode can have only one parent, so a shared instance
        // would throw.
        static JsonObject DocsJson(IReadOnlyDictionary<string, PrintDocSettings> docs)
        {
            var o = new JsonObject();
            foreach (var (k, ds) in docs) o[k] = ds.ToJson();
            return o;
        }
        var images = new JsonObject();
        foreach (var (code, im) in Images) images[code] = im.ToJson();
        var byWs = new JsonObject();
        // Wrapped in a docs object, matching the device branch shape.
        foreach (var (code, ds) in ByWorkspace) byWs[code] = new JsonObject { ["docs"] = DocsJson(ds) };
        var byDev = new JsonObject();
        foreach (var (dir, br) in ByDevice)
        {
            var node = new JsonObject { ["docs"] = DocsJson(br.Docs) };
            // Paper is omitted when null, so the key is absent rather than JSON null.
            if (br.Paper is not null) node["paper"] = br.Paper.ToJson();
            byDev[dir] = node;
        }
        // Empty dictionaries still yield their key with an empty object.
        return new JsonObject
        {
            ["v"]          = 1,
            ["images"]     = images,
            ["docs"]       = DocsJson(Docs),
            ["byWorkspace"] = byWs,
            ["byDevice"]   = byDev,
        };
    }
}
