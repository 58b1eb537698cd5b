/*
 * Handles storage of a user's labels. The file is kept under a per-user key, and icons are kept in
 * per-label folders. When reading, ParseSaved recovers whatever custom labels it can, and Build
 * merges them behind the standard seed. When writing, File keeps only custom labels and adds an
 * updatedAt stamp. LabelsRepository looks up the owner id first, then reads the file, writes it,
 * or uploads an icon under that owner's keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Labels;

public static class LabelsCodec
{
    public static string Key(string sub) => $"users/{sub}/labels.json";   // per-user custom only
    /// Icon object key, stored under the label's own folder.
    public static string IconKey(string sub, string labelId, string ext) => $"users/{sub}/labels/{labelId}/icon.{ext}";

    /// <summary>
    /// Turns a stored file into labels. No data, JSON that cannot be parsed, or a root that is not
    /// an object all produce an empty list, never an exception.
    /// </summary>
    public static IReadOnlyList<Label> ParseSaved(string? raw)
    {
        if (raw is null) return [];
        try
        {
            var o = JsonNode.Parse(raw) as JsonObject;
            // Label.From returns null for an entry without an id, and OfType drops those nulls, so
            // one bad entry does not discard the rest.
            return o is not null ? Wire.Objects(o["labels"]).Select(Label.From).OfType<Label>().ToList() : [];
        }
        catch (JsonException) { return []; }
    }

    public static IReadOnlyList<Label> Build(string? raw) => DefaultLabels.Reconcile(ParseSaved(raw));

    /// <summary>
    /// Standard labels are filtered out here, so the file holds only custom labels even when the
    /// full merged list is passed in.
    /// </summary>
    public static JsonObject File(IEnumerable<Label> labels, string updatedAtIso) => new()
    {
        ["labels"] = Wire.ArrOf(DefaultLabels.CustomOnly(labels), l => (JsonNode?)l.ToJson()),
        ["updatedAt"] = updatedAtIso
    };
}

public sealed class LabelsRepository(Data.BusinessEnv env)
{
    /// Standard seed is ALWAYS included; only custom labels are persisted.
    public async Task LoadAsync(Action<Snapshot<IReadOnlyList<Label>>> emit, CancellationToken ct = default)
    {
        var sub = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Build is the parser here, so whatever is emitted always includes the standard seed.
        await env.ReadSwrAsync(LabelsCodec.Key(sub), LabelsCodec.Build, emit, ct).ConfigureAwait(false);
    }

    public async Task<Garvora.Core.Models.SignalResult> SaveAsync(IReadOnlyList<Label> labels, CancellationToken ct = default)
    {
        var sub = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await env.PutAsync(LabelsCodec.Key(sub), LabelsCodec.File(labels, env.NowIso()), "labels.set", "labels", ct).ConfigureAwait(false);
    }

    /// Icon upload: ext "png" is stored as image/png, anything else as image/webp.
    public async Task<string> UploadLabelImageAsync(string labelId, byte[] bytes, string ext, CancellationToken ct = default)
    {
        var sub = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var key = LabelsCodec.IconKey(sub, labelId, ext);
        // Any extension other than "png", such as "jpg", is still labelled image/webp, while the
        // key keeps the extension that was given.
        await env.Transport.PutBytesAsync(env.DataBucket, key, bytes, ext == "png" ? "image/png" : "image/webp", ct).ConfigureAwait(false);
        return key;
    }
}
