/*
 * Defines the records that hold the device's move data: photo-order lines, photo items built from
 * those lines, and a state record that gathers warehouses, incoming transfers, return bases,
 * sessions and the outbox of photo items. Each record replaces the record default equality with a
 * custom Equals that compares collections element by element. PhotoLine and PhotoItem convert to
 * and from JsonObject through TsdJson, and PhotoItem writes and reads its lines through
 * PhotoLine's own ToJson and Parse.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Moves;

/// <summary>
/// Строка фото-наряда.
/// <c>QtyDelta</c> — дельта количества.
/// <c>WriteoffReasonId</c> — id причины списания.
/// </summary>
public sealed record PhotoLine(
    string LineOpId,
    double QtyDelta,
    IReadOnlyList<string>? Codes = null,
    string? Reason = null,
    string? BatchJson = null,
    bool WithPhoto = true,
    string? WriteoffReasonId = null)
{
    /// <summary>
    /// A null Codes reads as an empty list, so equality and JSON treat missing codes and no codes
    /// alike.
    /// </summary>
    public IReadOnlyList<string> CodeList => Codes ?? Array.Empty<string>();

    /// <summary>
    /// Codes are compared element by element, because the default record equality would compare the
    /// list references; double.Equals also counts NaN as equal to NaN.
    /// </summary>
    public bool Equals(PhotoLine? o) => o is not null && LineOpId == o.LineOpId
        && QtyDelta.Equals(o.QtyDelta) && CodeList.SequenceEqual(o.CodeList)
        && Reason == o.Reason && BatchJson == o.BatchJson && WithPhoto == o.WithPhoto
        && WriteoffReasonId == o.WriteoffReasonId;

    /// <summary>
    /// Only LineOpId and QtyDelta feed the hash; lines that are equal always share both, so hashing
    /// stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LineOpId, QtyDelta);

    /// <summary>
    /// Codes are written only when there is at least one; the batch is stored as a JSON string and
    /// is parsed back into an object here.
    /// </summary>
    public JsonObject ToJson() => TsdJson.Obj(
        ("lineOpId", LineOpId), ("qtyDelta", TsdJson.Number(QtyDelta)),
        ("codes", CodeList.Count > 0 ? new JsonArray(CodeList.Select(c => (JsonNode?)c).ToArray()) : null),
        ("reason", Reason), ("batch", TsdJson.ParseObject(BatchJson)),
        ("withPhoto", WithPhoto), ("writeoffReasonId", WriteoffReasonId));

    public static PhotoLine? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "lineOpId"); var q = TsdJson.Num(o, "qtyDelta");
        // A line without an id or a numeric delta is rejected as a whole.
        if (id is null || q is null) return null;
        // withPhoto defaults to true: only an explicit false turns it off, so a missing or null
        // flag keeps the photo.
        return new PhotoLine(id, q.Value, TsdJson.Strings(TsdJson.Arr(o, "codes")), TsdJson.Str(o, "reason"),
            TsdJson.Obj(o, "batch")?.ToJsonString(), TsdJson.Bool(o, "withPhoto") != false, TsdJson.Str(o, "writeoffReasonId"));
    }
}

/// <summary>
/// Позиция фото-наряда: продукт + фото + строки.
/// </summary>
public sealed record PhotoItem(
    string Id, string Identity, string WarehouseId, string SessionId,
    string ProductId, string Name, string? Unit, string File,
    IReadOnlyList<PhotoLine> Lines, long CreatedAtMs, string? LastError = null)
{
    /// <summary>
    /// Net quantity across lines; for example, deltas 3 and -1 give 2.
    /// </summary>
    public double Qty => Lines.Sum(l => l.QtyDelta);

    /// <summary>
    /// Lines are compared in order through PhotoLine.Equals, so the same lines in a different order
    /// make items unequal.
    /// </summary>
    public bool Equals(PhotoItem? o) => o is not null
        && Id == o.Id && Identity == o.Identity && WarehouseId == o.WarehouseId && SessionId == o.SessionId
        && ProductId == o.ProductId && Name == o.Name && Unit == o.Unit && File == o.File
        && Lines.SequenceEqual(o.Lines) && CreatedAtMs == o.CreatedAtMs && LastError == o.LastError;

    public override int GetHashCode() => HashCode.Combine(Id, LastError);

    public JsonObject ToJson() => TsdJson.Obj(
        ("id", Id), ("identity", Identity), ("warehouseId", WarehouseId), ("sessionId", SessionId),
        ("productId", ProductId), ("name", Name), ("unit", Unit), ("file", File),
        ("lines", new JsonArray(Lines.Select(l => (JsonNode?)l.ToJson()).ToArray())),
        ("createdAtMs", CreatedAtMs), ("lastError", LastError));

    public static PhotoItem? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "id"); var identity = TsdJson.Str(o, "identity");
        var warehouseId = TsdJson.Str(o, "warehouseId"); var sessionId = TsdJson.Str(o, "sessionId");
        var productId = TsdJson.Str(o, "productId"); var file = TsdJson.Str(o, "file");
        // These six fields are required, while name falls back to "" and createdAtMs falls back to
        // 0.
        if (id is null || identity is null || warehouseId is null || sessionId is null
            || productId is null || file is null) return null;
        var lines = new List<PhotoLine>();
        foreach (var l in TsdJson.Arr(o, "lines") ?? new JsonArray())
            if (PhotoLine.Parse((l as JsonObject)!) is { } pl) lines.Add(pl);
        return new PhotoItem(id, identity, warehouseId, sessionId, productId, TsdJson.Str(o, "name") ?? "",
            TsdJson.Str(o, "unit"), file, lines, TsdJson.Long(o, "createdAtMs") ?? 0, TsdJson.Str(o, "lastError"));
    }
}

/// <summary>
/// Состояние перемещений: склады, входящие перемещения, основания возвратов,
/// сессии и очередь фото-нарядов на отправку.
/// </summary>
public sealed record MovesState(
    IReadOnlyList<TsdWarehouse>? Warehouses = null,
    IReadOnlyDictionary<string, IReadOnlyList<IncomingTransfer>>? Incoming = null,
    IReadOnlyDictionary<string, ReturnBases>? ReturnBasesBy = null,
    IReadOnlyDictionary<string, MoveSessionMeta>? Sessions = null,
    IReadOnlyList<PhotoItem>? Outbox = null)
{
    /// <summary>
    /// These accessors replace null with an empty collection, so a null field and an empty one
    /// compare as equal.
    /// </summary>
    public IReadOnlyList<TsdWarehouse> WarehouseList => Warehouses ?? Array.Empty<TsdWarehouse>();
    public IReadOnlyDictionary<string, IReadOnlyList<IncomingTransfer>> IncomingMap =>
        Incoming ?? new Dictionary<string, IReadOnlyList<IncomingTransfer>>();
    public IReadOnlyDictionary<string, ReturnBases> ReturnBasesMap =>
        ReturnBasesBy ?? new Dictionary<string, ReturnBases>();
    public IReadOnlyDictionary<string, MoveSessionMeta> SessionMap =>
        Sessions ?? new Dictionary<string, MoveSessionMeta>();
    public IReadOnlyList<PhotoItem> OutboxList => Outbox ?? Array.Empty<PhotoItem>();

    /// <summary>
    /// Maps are compared by key count and then key by key, so insertion order does not matter; the
    /// static Equals also accepts null ReturnBases values.
    /// </summary>
    public bool Equals(MovesState? o) => o is not null
        && WarehouseList.SequenceEqual(o.WarehouseList)
        && OutboxList.SequenceEqual(o.OutboxList)
        && SessionMap.Count == o.SessionMap.Count
        && SessionMap.All(kv => o.SessionMap.TryGetValue(kv.Key, out var m) && m.Equals(kv.Value))
        && IncomingMap.Count == o.IncomingMap.Count
        && IncomingMap.All(kv => o.IncomingMap.TryGetValue(kv.Key, out var l) && l.SequenceEqual(kv.Value))
        && ReturnBasesMap.Count == o.ReturnBasesMap.Count
        && ReturnBasesMap.All(kv => o.ReturnBasesMap.TryGetValue(kv.Key, out var b) && Equals(b, kv.Value));

    /// <summary>
    /// The hash uses only the collection counts, which equal states always share.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(WarehouseList.Count, SessionMap.Count, OutboxList.Count);
}
