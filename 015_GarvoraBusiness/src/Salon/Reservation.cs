/*
 * Maps one reservation between a JsonObject and an immutable record. Parse reads each key through
 * the Wire helpers and falls back to the same defaults as the property initializers. ToJson writes
 * the same keys back, so an object that is parsed and then serialized keeps its shape.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Salon;

/// <summary>One reservation record.</summary>
/// <remarks>
/// Fields: id, locationId, tableId, hallId, codeId, tableLabel, serviceItemId, resourceId, start,
/// durationMinutes, partySize, name, phone, comment, status, source, createdAt, updatedAt.
/// </remarks>
public sealed record Reservation
{
    /// <summary>
    /// Id falls back to an empty string rather than null, both here and in Parse.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// These optional ids stay null when their key is absent; ToJson still writes the key, with a
    /// JSON null value.
    /// </summary>
    public string? LocationId { get; init; }
    public string? TableId { get; init; }
    public string? HallId { get; init; }
    public string? CodeId { get; init; }
    public string? TableLabel { get; init; }
    public string? ServiceItemId { get; init; }
    public string? ResourceId { get; init; }
    /// <summary>
    /// Start is kept as the raw wire string, and no date parsing happens here.
    /// </summary>
    public string Start { get; init; } = "";
    /// <summary>
    /// The 120 here must match the fallback in Parse, or a record built in code would differ from
    /// one parsed from JSON that lacks the key.
    /// </summary>
    public int DurationMinutes { get; init; } = 120;
    public int PartySize { get; init; } = 1;
    public string Name { get; init; } = "";
    public string? Phone { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// Status and Source default to "pending" and "admin" in Parse too when their keys are absent.
    /// </summary>
    public string Status { get; init; } = "pending";
    public string Source { get; init; } = "admin";
    /// <summary>
    /// The timestamps are plain strings, and they are empty when absent.
    /// </summary>
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";

    /// <summary>Field order: id, locationId, tableId, hallId, codeId, tableLabel, serviceItemId, resourceId,
    /// start, durationMinutes, partySize, name, phone, comment, status, source, createdAt, updatedAt.</summary>
    internal static Reservation Parse(JsonObject o) => new()
    {
        Id = Wire.Str(o, "id") ?? "",
        LocationId = Wire.Str(o, "locationId"),
        TableId = Wire.Str(o, "tableId"),
        HallId = Wire.Str(o, "hallId"),
        CodeId = Wire.Str(o, "codeId"),
        TableLabel = Wire.Str(o, "tableLabel"),
        ServiceItemId = Wire.Str(o, "serviceItemId"),
        ResourceId = Wire.Str(o, "resourceId"),
        Start = Wire.Str(o, "start") ?? "",
        DurationMinutes = Wire.Int(o, "durationMinutes") ?? 120,
        PartySize = Wire.Int(o, "partySize") ?? 1,
        Name = Wire.Str(o, "name") ?? "",
        Phone = Wire.Str(o, "phone"),
        Comment = Wire.Str(o, "comment"),
        Status = Wire.Str(o, "status") ?? "pending",
        Source = Wire.Str(o, "source") ?? "admin",
        CreatedAt = Wire.Str(o, "createdAt") ?? "",
        UpdatedAt = Wire.Str(o, "updatedAt") ?? "",
    };

    /// <summary>Serializes in the same key order as <c>Parse</c> above.</summary>
    internal JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["locationId"] = LocationId,
        ["tableId"] = TableId,
        ["hallId"] = HallId,
        ["codeId"] = CodeId,
        ["tableLabel"] = TableLabel,
        ["serviceItemId"] = ServiceItemId,
        ["resourceId"] = ResourceId,
        ["start"] = Start,
        ["durationMinutes"] = DurationMinutes,
        ["partySize"] = PartySize,
        ["name"] = Name,
        ["phone"] = Phone,
        ["comment"] = Comment,
        ["status"] = Status,
        ["source"] = Source,
        ["createdAt"] = CreatedAt,
        ["updatedAt"] = UpdatedAt,
    };
}
