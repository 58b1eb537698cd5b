using System.Text.Json.Nodes;

namespace Garvora.Business.Yc;

/// <summary>
/// Commits a dish-state signal to the YC state held behind <see cref="IYcDocIo"/>: an <c>update</c> signal
/// carrying <c>itemId</c> and <c>updates</c> applies that delta to the item's row of the target document,
/// written back on the ETag it was read with. Any other signal, or an item the document does not hold, is
/// left to the ordinary upload.
/// </summary>
public sealed class YcSignalApplier(IYcDocIo io)
{
    /// <summary>True when the signal was committed; false leaves it to the ordinary upload.</summary>
    public async Task<bool> ApplyAsync(string file, string action, JsonObject json, CancellationToken ct = default)
    {
        if (action != "update" || json["itemId"] is not JsonValue id || json["updates"] is not JsonObject updates) return false;
        var doc = await io.ReadAsync(file, ct).ConfigureAwait(false);
        if (doc is null || JsonNode.Parse(doc.Body) is not JsonObject target
            || target[id.GetValue<string>()] is not JsonObject item) return false;
        YcCatalog.ApplyItemDelta(item, updates);
        await io.WriteAsync(file, target.ToJsonString(), ifMatch: doc.ETag, ct: ct).ConfigureAwait(false);
        return true;
    }
}
