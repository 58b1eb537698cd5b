/*
 * Sends one location's guest plan republish command through the injected post delegate and turns
 * the reply into a GuestPlanPublishState. GuestPlanRepublish supplies the path and body and parses
 * the reply. A write gate is checked before anything is posted. A gate refusal, a reply other than
 * "published" and any exception except the caller's own cancellation each end as a returned state
 * rather than a throw, and the last two write a log line when a logger was given.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Data;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.Hall;

/// <summary>Перепубликация гостевой схемы точки через пост команд; сбой не бросается, а даёт
/// <see cref="GuestPlanPublishState.Failed"/> и запись в журнал.</summary>
public sealed class GuestPlanPublisher
{
    private readonly MoneyPost _post;
    private readonly Action<string>? _log;

    public GuestPlanPublisher(MoneyPost post, Action<string>? log = null)
    {
        _post = post;
        _log = log;
    }

    /// <summary>Перепубликация одной точки; отказ записи и сбой дают <see cref="GuestPlanPublishState.Failed"/>,
    /// отмена пробрасывается.</summary>
    public async Task<GuestPlanPublishState> PublishAsync(string locationId, CancellationToken ct = default)
    {
        // A refusal returns Failed straight away, without posting and without any log line from
        // this class.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Hall, nameof(PublishAsync)))
            return GuestPlanPublishState.Failed;

        try
        {
            JsonObject? reply = await _post(GuestPlanRepublish.Path, GuestPlanRepublish.Body(locationId), ct).ConfigureAwait(false);
            GuestPlanPublishState state = GuestPlanRepublish.Parse(reply);
            // Only Published counts as success, so a "skipped" reply is logged too, while still
            // being returned as Skipped. The log shows the raw JSON of the "state" field, or a
            // fixed note when the field is absent.
            if (state != GuestPlanPublishState.Published)
                _log?.Invoke($"hall: гостевая схема точки {locationId} не перепубликована: " + (reply?["state"]?.ToJsonString() ?? "нет state"));
            return state;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A cancellation exception raised while the caller's token is not cancelled, such as a
            // timeout inside the post, also lands here and becomes Failed.
            _log?.Invoke($"hall: перепубликация гостевой схемы точки {locationId} не удалась: {ex.Message}");
            return GuestPlanPublishState.Failed;
        }
    }
}
