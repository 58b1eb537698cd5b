using System.Text.Json.Nodes;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

/// <summary>Перепубликация гостевой схемы после смены пометки стола: проверка, тело команды и разбор ответа.</summary>
public static class GuestPlanRepublish
{
    /// <summary>Путь команды перепубликации.</summary>
    public const string Path = "/cash-shift";

    /// <summary>Закрытость пометки стола изменилась: была закрыта и перестала, или наоборот.</summary>
    public static bool ClosedMarkChanged(TableStatusFile before, string codeId, TableMarkStatus status)
        => (before.Marks.TryGetValue(codeId, out TableMark? was) && was.Status == TableMarkStatus.Closed) != (status == TableMarkStatus.Closed);

    /// <summary>Команда перепубликации плана одной точки.</summary>
    public static JsonObject Body(string locationId) => new()
    {
        ["action"] = JsonValue.Create("floorplan_publish"),
        ["locationId"] = JsonValue.Create(locationId),
    };

    /// <summary>Исход публикации; пустой ответ и незнакомое состояние — один и тот же <see cref="GuestPlanPublishState.Failed"/>.</summary>
    public static GuestPlanPublishState Parse(JsonObject? reply)
        => reply?["state"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? (v.GetValue<string>() switch
            {
                "published" => GuestPlanPublishState.Published,
                "skipped" => GuestPlanPublishState.Skipped,
                _ => GuestPlanPublishState.Failed,
            })
            : GuestPlanPublishState.Failed;
}
