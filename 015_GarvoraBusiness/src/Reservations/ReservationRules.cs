using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Business.Data;
using Garvora.Business.Salon;
using Garvora.Orders.Hall;
namespace Garvora.Business.Reservations;
/// <summary>Цель мутации: id + явный локейшен.</summary>
public sealed record RsvTarget(string ReservationId, string? LocationId = null);
/// <summary>Оверлей-ход мутации: полная запись + базовая метка обновления.</summary>
public sealed record RsvOverride(Garvora.Orders.Hall.Reservation Record, string? BaseUpdatedAt);
/// <summary>
/// Парсер ack-ответа системы бронирований. Здесь — только чистый разбор
/// ack'а (файл из топика или inline-ответ HTTP-ручки, одна схема).
/// </summary>
public sealed record ReservationAck(string Status, string RsvId, string Action,
    string ProcessedAt, string? Reason)
{
    /// <summary>Статус <c>rejected</c>.</summary>
    public bool Rejected => Status == "rejected";
    public static ReservationAck? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject o) return null;
            // Non-string values read as null, so a numeric status counts as missing.
            static string? Str(JsonObject j, string k)
                => j[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            var status = Str(o, "status");
            if (string.IsNullOrWhiteSpace(status)) return null; // нет статуса — не ack
            // Missing rsvId, action or processedAt become empty strings, while reason stays null.
            return new ReservationAck(status, Str(o, "rsvId") ?? "", Str(o, "action") ?? "",
                Str(o, "processedAt") ?? "", Str(o, "reason"));
        }
        catch (JsonException) { return null; }
    }
}
