using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Picking;

/// <summary>Ein Eintrag der lokalen Ausgangs-Warteschlange (Keller-Outbox) — spiegelt C#-
/// <c>PickingOutboxItem</c>. Sie speichert die <i>fertige, idempotente</i> Payload; beim
/// Senden nur die <c>Identity</c>-Kopfzeile ergaenzen, nichts am Payload aendern. Mehrere
/// Eintraege mit gleichem <see cref="BatchKey"/> (<c>{plId}:{identity}</c>) fasst der
/// Sender zu EINEM Aufruf zusammen (sonst ist der Server-Vertrag aufrufweit).</summary>
public sealed record PickOutItem(
    string Id, string Identity, string OwnerId, string WarehouseId, string PickListId,
    string? StationId, string Action, JsonObject Payload, long CreatedAtMs,
    string? BatchKey = null, int Attempts = 0, string? LastError = null)
{
    /// <summary>Pick-Event (TAKE/PACK) — serverseitig beim Offline-Drain verarbeitet.</summary>
    public const string ActionEvent = "event";
    /// <summary>Manueller Pick (prinzipienkonsistent queue-first).</summary>
    public const string ActionPack = "pack";
    public const string ActionTake = "take";

    /// <summary>
    /// Payload is cloned again here because attaching the same JsonNode to a second parent throws.
    /// </summary>
    public JsonObject ToJson() => TsdJson.Obj(
        ("id", Id), ("identity", Identity), ("ownerId", OwnerId), ("warehouseId", WarehouseId),
        ("pickListId", PickListId), ("stationId", StationId), ("action", Action),
        ("payload", Payload.DeepClone()), ("createdAtMs", CreatedAtMs), ("batchKey", BatchKey),
        ("attempts", Attempts), ("lastError", LastError));

    /// <summary>Das gekapselte Pick-Event, falls <see cref="Action"/> ein Event ist.</summary>
    public PickEvent? Event => Action == ActionEvent ? PickEvent.Parse(Payload) : null;

    /// <summary>
    /// Returns null instead of throwing, so callers can skip unreadable entries one at a time.
    /// </summary>
    public static PickOutItem? Parse(JsonObject o)
    {
        string? id = TsdJson.Str(o, "id"), identity = TsdJson.Str(o, "identity"),
            ownerId = TsdJson.Str(o, "ownerId"), wh = TsdJson.Str(o, "warehouseId"),
            plId = TsdJson.Str(o, "pickListId"), action = TsdJson.Str(o, "action");
        JsonObject? payload = TsdJson.Obj(o, "payload");
        // Any missing required field or a non-object payload rejects the whole entry with null, so
        // a damaged outbox record is dropped rather than sent with blanks.
        if (id is null || identity is null || ownerId is null || wh is null || plId is null
            || action is null || payload is null) return null;
        // Payload is deep-cloned so the record never shares a node with the parsed document; a
        // JsonNode can belong to only one parent. Missing createdAtMs and attempts fall back to 0.
        return new PickOutItem(id, identity, ownerId, wh, plId, TsdJson.Str(o, "stationId"),
            action, (JsonObject)payload.DeepClone(), TsdJson.Long(o, "createdAtMs") ?? 0,
            TsdJson.Str(o, "batchKey"), TsdJson.Int(o, "attempts") ?? 0, TsdJson.Str(o, "lastError"));
    }
}

/// <summary>Eine serverseitig abgelehnte Ausgangsoperation — lokal gemeldet, NICHT endlos
/// wiederholt (spiegelt C#-<c>PickingRejection</c>).</summary>
public sealed record PickRejection(
    string EventOpId, string PickListId, string? LineId, string Code, long AtMs)
{
    public JsonObject ToJson() => TsdJson.Obj(
        ("eventOpId", EventOpId), ("pickListId", PickListId), ("lineId", LineId),
        ("code", Code), ("atMs", AtMs));

    public static PickRejection? Parse(JsonObject o)
    {
        string? op = TsdJson.Str(o, "eventOpId");
        // Only eventOpId is required; without it a rejection cannot be matched to its operation,
        // so the entry is skipped.
        if (op is null) return null;
        // A missing pickListId becomes an empty string, a missing code becomes "rejected", and a
        // missing atMs becomes 0.
        return new PickRejection(op, TsdJson.Str(o, "pickListId") ?? "",
            TsdJson.Str(o, "lineId"), TsdJson.Str(o, "code") ?? "rejected", TsdJson.Long(o, "atMs") ?? 0);
    }
}

/// <summary>Ein zwischengespeichertes Versorgungs-Artefakt mit Zeitstempel
/// (Erfolgs-Ueberschreiben, PERZEPTION — spiegelt C#-<c>PickCached</c>).</summary>
public sealed record PickCached(string Json, long AtMs);

/// <summary>Der persistierte Picking-Zustand eines Geraetes (spiegelt C#-<c>PickingStoreState</c>).</summary>
public sealed record PickingStoreState
{
    /// <summary>
    /// Empty collections by default, so a state without lists, documents, outbox or rejections
    /// never holds null.
    /// </summary>
    public IReadOnlyDictionary<string, PickCached> Lists { get; init; } = new Dictionary<string, PickCached>();
    public IReadOnlyDictionary<string, PickCached> Docs { get; init; } = new Dictionary<string, PickCached>();
    public IReadOnlyList<PickOutItem> Outbox { get; init; } = System.Array.Empty<PickOutItem>();
    public IReadOnlyList<PickRejection> Rejections { get; init; } = System.Array.Empty<PickRejection>();
}
