using System.Text.Json.Nodes;

namespace Garvora.Sync;

// Entry-level last-writer-wins for map documents: each entry is a register, and a change to one entry leaves the others untouched; superseded changes are dropped and equal ones are idempotent.
public sealed class MapEntryReducer : ICopyReducer
{
    public static MapEntryReducer Instance { get; } = new();

    private MapEntryReducer() { }

    public string? Reduce(string? body, CopyDelta delta)
    {
        // A missing body starts an empty map, so the first delta for an entry creates the
        // document.
        var root = body is null ? new JsonObject() : CopyJson.Object(body);
        if (root is null) return null;  // Undecodable canon: suppressed rather than overwritten, because overwriting would discard an entry this replica cannot even read.
        var existing = root[delta.EntityId] as JsonObject;
        // A delta with a Seq skips the version check and always applies, even over a newer entry.
        if (!delta.Seq.HasValue && existing is not null)
        {
            var existingVersion = EntryVersion(existing);
            var incoming = delta.EntityVersion;
            // Versions compare ordinally, so "2024-05-02" beats "2024-05-01" only while both share
            // one fixed-width format.
            if (incoming is null || (existingVersion is not null && string.CompareOrdinal(incoming, existingVersion) <= 0))
                return null;  // Superseded or equal, not applied — the equal case is what makes a replayed event idempotent.
        }
        if (delta.Deleted)
        {
            // Deleting an entry that is absent changes nothing, so null tells the caller there is
            // nothing to write.
            if (existing is null) return null;
            root.Remove(delta.EntityId);
        }
        else
        {
            if (delta.Patch is null) return null;
            // The clone keeps the parsed root untouched until the merge is complete, and patch
            // keys overwrite entry keys one by one.
            var merged = (JsonObject?) existing?.DeepClone() ?? new JsonObject();
            foreach (var (key, value) in delta.Patch)
                merged[key] = value?.DeepClone();
            root[delta.EntityId] = merged;
        }
        return JsonText.Write(root);
    }

    // Comparing versions taken from two different entries would say nothing about whether the incoming delta is newer; hence the per-entry `updatedAt` ?? `timestamp`.
    public static string? EntryVersion(JsonObject entry)
        => CopyJson.Content(entry["updatedAt"]) ?? CopyJson.Content(entry["timestamp"]);
}
