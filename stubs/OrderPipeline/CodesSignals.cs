// The order pipeline stand-in's codes (see OrderPipelineStub.cs): each drain applies the owner's codes.update signals
// waiting in the data bucket, users/{owner}/{changeId}.codes.json as 015's ClientCodesRepository (table codes) and
// LoginCodesRepository (device and admin login codes) put them, oldest first, to users/{owner}/codes.json, and deletes
// them: each entry of "changes" is set whole under its code id, each id of "deletions" removed; the file's other
// entries stay. The till's hall (019's TablesRepository) and the codes tab read that file.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    /// <summary>Applies the owner's waiting codes signals to its codes.json.</summary>
    private async Task DrainCodesAsync(List<XElement> keys)
    {
        var signals = keys.Select(e => CodesSignalName().Match(e.Value)).Where(m => m.Success)
            .OrderBy(m => long.Parse(m.Groups["ms"].Value)).ThenBy(m => m.Value, StringComparer.Ordinal).ToList();
        if (signals.Count == 0) return;
        var key = $"users/{ownerId}/codes.json";
        var codes = await ReadAsync(dataBucket, key) ?? [];
        foreach (var m in signals)
        {
            var signal = JsonNode.Parse(await TextAsync(Url(dataBucket, m.Value)))!.AsObject();
            foreach (var (id, value) in signal["changes"] as JsonObject ?? []) codes[id] = value?.DeepClone();
            foreach (var id in (signal["deletions"] as JsonArray ?? []).Select(Str)) codes.Remove(id);
        }
        await PutAsync(dataBucket, key, codes);
        foreach (var m in signals) (await SendAsync(HttpMethod.Delete, Url(dataBucket, m.Value))).EnsureSuccessStatusCode();
    }

    [GeneratedRegex(@"^users/[^/]+/(?<ms>\d+)-[0-9a-z]+\.codes\.json$")]
    private static partial Regex CodesSignalName();
}
