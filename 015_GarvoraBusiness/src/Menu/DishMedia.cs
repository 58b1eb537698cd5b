using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>
/// One image attached to a menu dish, as stored in the registry's <c>image_meta</c> row.
/// </summary>
/// <param name="MediaId">Stable id of the media entry.</param>
/// <param name="Kind">Media kind; defaults to <c>"photo"</c>.</param>
/// <param name="Url">URL the browser fetches; may be null.</param>
/// <param name="Ext">The file extension; may be null.</param>
/// <param name="ImageVersion">Version of the image; may be null.</param>
public sealed record DishMedia(
    string MediaId = "",
    string Kind = "photo",
    string? Url = null,
    string? Ext = null,
    long? ImageVersion = null)
{
    /// <summary>Serializes to the exact <c>image_meta</c> row shape: mediaId, kind, url?, ext?, imageVersion?.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Defaults are left out, so a record built with all defaults serializes to an empty
        // object, and From turns that object back into the same defaults. Keep these literals
        // equal to the parameter defaults.
        if (MediaId != "") o["mediaId"] = MediaId;
        // Only the exact string "photo" is omitted; a differently cased value is written out.
        if (Kind != "photo") o["kind"] = Kind;
        if (Url is not null) o["url"] = Url;
        if (Ext is not null) o["ext"] = Ext;
        // Zero is still written, because only null counts as absent here.
        if (ImageVersion is not null) o["imageVersion"] = ImageVersion.Value;
        return o;
    }

    /// <summary>Parses an <c>image_meta</c> row. Missing <c>mediaId</c> becomes <c>""</c> and missing
    /// <c>kind</c> becomes <c>"photo"</c>; the other fields stay null when absent.</summary>
    public static DishMedia From(JsonObject o)
        => new(
            MediaId: Wire.Str(o, "mediaId") ?? "",
            Kind: Wire.Str(o, "kind") ?? "photo",
            Url: Wire.Str(o, "url"),
            Ext: Wire.Str(o, "ext"),
            ImageVersion: Wire.Lng(o, "imageVersion"));
}
