using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;

namespace Garvora.Business.Delivery;

/// <summary>
/// Пошаговый прогресс доставки для клиента: шаги, трек курьера, ETA и данные
/// подтверждения вручения (POD). Трек приходит отдельно с /courier/track; здесь
/// его разбор, сличение с текущим курьером и сводка для UI.
///
/// Правила отображения:
/// - прогресс-блок клиенту — только доставкам с сопровождением курьера
///   (курьер назначен, забрал или доставил заказ, статус delivering/delivered
///   либо есть POD-данные); сетевая и агрегаторская доставка скрыта;
/// - трек и ETA — только пока курьер в пути.
/// </summary>
public static class DeliveryProgress
{
    /// <summary>Пути запросов трека и ссылки на POD.</summary>
    public const string TrackPath = "/courier/track";
    public const string PodPath = "/courier/pod";

    /// <summary>Интервал опроса трека.</summary>
    public const long PollMs = 30_000;

    /// <summary>Трек старше 10 мин считается устаревшим.</summary>
    public const int TrackStaleSec = 600;

    /// <summary>Пять неверных PIN на одном коде — блокировка.</summary>
    public const int PodPinMaxFailures = 5;

    /// <summary>
    /// ETA «по прямой» только для слоя курьера: коэффициент дороги и средняя
    /// скорость пути. Это не дорожный маршрут.
    /// </summary>
    public const double RoadDetourFactor = 1.3;
    public const double DefaultSpeedKmh = 22.0;

    private const double EarthRKm = 6371.0;

    /// <summary>
    /// Matched case-sensitively, so callers lowercase the status first.
    /// </summary>
    private static readonly HashSet<string> TerminalStopped = new()
    {
        "cancelled", "canceled", "rejected", "refunded", "superseded",
    };

    // ---------- Чистые функции ----------

    /// <summary>Имя шага на проводе (<c>track.step</c>).</summary>
    public static string Wire(DeliveryStep s) => s switch
    {
        DeliveryStep.Assigned => "assigned",
        DeliveryStep.Picked => "picked",
        DeliveryStep.Onway => "onway",
        _ => "delivered",
    };

    /// <summary>Дата-время («2026-07-16T14:10:00Z» или без зоны — считается UTC) в мс эпохи.</summary>
    public static long? ParseIsoMs(string? raw)
    {
        var s = Clean(raw);
        if (s is null) return null;
        // With AssumeUniversal, text without an offset is read as UTC. An explicit offset is
        // honoured.
        return System.DateTimeOffset.TryParse(
            s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() : (long?)null;
    }

    // ---------- Служебное (неизвестные поля заказа) ----------

    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Объектное поле заказа вне схемы OrderFile — например <c>proof</c>.</summary>
    private static JsonElement? Unknown(OrderFile o, string key)
        => o.UnknownFields is { } map && map.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Object
            ? v
            : null;

    /// <summary>
    /// Non-string values and blank strings both read as null.
    /// </summary>
    private static string? S(JsonElement? o, string k) =>
        o is { } e && e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String
            ? Clean(p.GetString()) : null;

    /// <summary>
    /// Numbers may arrive as JSON numbers or as numeric strings. Strings are parsed with invariant
    /// culture, so "1.5" parses but "1,5" does not.
    /// </summary>
    private static double? N(JsonElement? o, string k) =>
        o is { } e && e.TryGetProperty(k, out var p)
        && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var n) && double.IsFinite(n)
            ? n
            : o is { } e2 && e2.TryGetProperty(k, out var q)
              && q.ValueKind == JsonValueKind.String
              && double.TryParse(q.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                ? m
                : null;

    private static JsonElement? O(JsonElement? o, string k) =>
        o is { } e && e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Object ? p : null;

    /// <summary>Сопровождение курьером: курьер назначен (<c>courier.sub</c>), забрал или
    /// доставил заказ, статус delivering/delivered либо есть POD-данные. Сетевую и
    /// агрегаторскую доставку в клиентском «Трекинге» скрываем.</summary>
    public static bool Applies(OrderFile order, string? source)
    {
        // The order type is compared trimmed and case-insensitively. A null order never applies.
        if (order is null || (order.OrderType ?? "").Trim().ToLowerInvariant() != "delivery") return false;
        // An explicit source overrides the order's own source.
        if (CourierAssignment.IsAggregatorOrder(Clean(source) ?? Clean(order.Source))) return false;
        if (Clean(OwnerLifecycle.DeliveryDispatch(order)) == "network") return false;
        var c = order.Courier;
        var st = Clean(order.Status)?.ToLowerInvariant();
        var act = Clean(c?.Sub) is not null
                  || Clean(c?.PickedUpAt) is not null
                  || Clean(c?.DeliveredAt) is not null
                  || st is "delivering" or "delivered";
        // POD data alone is enough to show the block, even with no courier marks.
        return act || Pod(order) is not null;
    }

    /// <summary>Клиент получил заказ (статус <c>delivered</c>/<c>deliveredAt</c>).</summary>
    public static bool Delivered(OrderFile order)
        => Clean(order.Status)?.ToLowerInvariant() == "delivered"
           || Clean(order.Courier?.DeliveredAt) is not null;

    /// <summary>Шаги по статусу и вехам курьера.</summary>
    public static IReadOnlyList<DeliveryStepView> Steps(OrderFile order)
    {
        var c = order.Courier;
        var st = Clean(order.Status)?.ToLowerInvariant();
        var delivered = Delivered(order);
        // Delivery takes precedence over a terminal status, so a delivered order is never shown as
        // stopped.
        var stopped = !delivered && st is not null && TerminalStopped.Contains(st);
        var assigned = Clean(c?.Sub) is not null || Clean(c?.PickedUpAt) is not null || delivered;
        var picked = Clean(c?.PickedUpAt) is not null || delivered;
        var done = new Dictionary<DeliveryStep, bool>
        {
            [DeliveryStep.Assigned] = assigned,
            [DeliveryStep.Picked] = picked,
            [DeliveryStep.Onway] = delivered,
            [DeliveryStep.Delivered] = delivered,
        };
        var at = new Dictionary<DeliveryStep, long?>
        {
            [DeliveryStep.Assigned] = ParseIsoMs(c?.TakenAt),
            [DeliveryStep.Picked] = ParseIsoMs(c?.PickedUpAt),
            [DeliveryStep.Onway] = ParseIsoMs(c?.PickedUpAt),
            [DeliveryStep.Delivered] = ParseIsoMs(c?.DeliveredAt),
        };
        var all = System.Enum.GetValues<DeliveryStep>();
        // The current step is the first not-done step in enum order. After pickup this is Onway,
        // because Onway is done only on delivery. A stopped order has no current step. When
        // everything is done, FirstOrDefault yields null.
        var current = stopped ? (DeliveryStep?)null : all.Cast<DeliveryStep?>().FirstOrDefault(s => !done[s!.Value]);
        return all.Select(step =>
        {
            var state = done[step] ? DeliveryStepState.Done
                : step == current ? DeliveryStepState.Current
                : DeliveryStepState.Pending;
            return new DeliveryStepView(
                step,
                state,
                state != DeliveryStepState.Pending ? at[step] : null);
        }).ToList();
    }

    /// <summary>Разбор точки трека; координаты вне диапазона отбрасываются. Точка без
    /// пары координат и без метки времени — null.</summary>
    public static DeliveryTrackPoint? ParseTrack(JsonObject? o)
    {
        if (o is null) return null;
        // Через JSON-текст и JsonElement — не зависим от версионной привязки
        // System.Text.Json.Nodes.JsonObject к JsonElement
        var e = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(o.ToJsonString())!;
        var lat = N(e, "lat");
        var lng = N(e, "lng");
        double? rla = lat is { } la && la is >= -90 and <= 90 ? la : null;
        double? rln = lng is { } ln && ln is >= -180 and <= 180 ? ln : null;
        var rat = ParseIsoMs(S(e, "at"));
        // A point is kept if it has either a full coordinate pair or a timestamp. For example, a
        // point with only "at" still reports freshness, and a point with only coordinates still
        // shows a position.
        if ((rla is null || rln is null) && rat is null) return null;
        var a = O(e, "assignment");
        var et = N(e, "etaMin");
        // The two coordinates travel as a pair. If either is missing or out of range, both are
        // null, so the UI never gets a half position.
        return new DeliveryTrackPoint(
            rln is not null ? rla : null,
            rla is not null ? rln : null,
            rat,
            et is { } etv && etv >= 0 ? etv : null,
            S(e, "status"),
            S(e, "courierName"),
            S(a, "sub"),
            S(a, "takenAt"));
    }

    /// <summary>Трек — ровно про текущего курьера: при наличии <c>assignment</c>
    /// (<c>{sub, takenAt}</c>) он должен совпасть с курьером заказа.
    /// Трек без меток принимается, если курьер назначен.</summary>
    public static bool TrackMatches(OrderFile order, DeliveryTrackPoint t)
    {
        var isSub = Clean(order.Courier?.Sub);
        var ts = Clean(order.Courier?.TakenAt);
        var sub = t.AssignmentSub;
        // A track tagged with an assignment must name the order's courier. The takenAt values are
        // compared as exact text, and only when both sides have one. An untagged track is accepted
        // whenever some courier is assigned.
        if (sub is not null) return isSub is not null && sub == isSub
                                    && (t.AssignmentTakenAt is not { } ta || ts is null || ta == ts);
        return isSub is not null;
    }

    /// <summary>Свежесть трека: секунд с метки точки (<c>at</c>).</summary>
    public static int? AgeSec(DeliveryTrackPoint? t, long nowMs)
        => t?.AtMs is { } ms ? System.Math.Max(0, (int)((nowMs - ms) / 1000)) : null;

    /// <summary>Большой круг, км.</summary>
    public static double HaversineKm(double aLat, double aLng, double bLat, double bLng)
    {
        var dLat = (bLat - aLat) * System.Math.PI / 180;
        var dLon = (bLng - aLng) * System.Math.PI / 180;
        var x = System.Math.Sin(dLat / 2) * System.Math.Sin(dLat / 2)
                + System.Math.Cos(aLat * System.Math.PI / 180) * System.Math.Cos(bLat * System.Math.PI / 180)
                * System.Math.Sin(dLon / 2) * System.Math.Sin(dLon / 2);
        // Min(1, …) keeps Asin in its domain when rounding pushes the root slightly above 1. As a
        // check, 1° of latitude ≈ 2π·6371/360 ≈ 111.19 km.
        return 2 * EarthRKm * System.Math.Asin(System.Math.Min(1, System.Math.Sqrt(x)));
    }

    /// <summary>ETA только по фактическим координатам курьера и точке доставки:
    /// расстояние по прямой × {RoadDetourFactor}, скорость {DefaultSpeedKmh}.
    /// Без обеих точек метод не выдумывает ETA.</summary>
    public static int? StraightEtaMinutes(
        double distanceKm,
        double speedKmh = DefaultSpeedKmh)
    {
        if (!double.IsFinite(distanceKm) || distanceKm < 0) return null;
        if (!double.IsFinite(speedKmh) || speedKmh <= 0) return null;
        // Example: 5 km × 1.3 = 6.5 km; 6.5 / 22 km/h × 60 ≈ 17.73 min; adding 0.5 and flooring
        // gives 18. The floor of 1 means a straight-line ETA never reaches 0 and never shows
        // "soon".
        return System.Math.Max(
            1,
            (int)System.Math.Floor(
                distanceKm * RoadDetourFactor / speedKmh * 60 + 0.5));
    }

    /// <summary>ETA курьера в пути: из <c>etaMin</c> точки за вычетом её возраста,
    /// иначе по прямой до точки доставки; устаревший трек — null.</summary>
    public static DeliveryEta? Eta(OrderFile order, DeliveryTrackPoint? t, long nowMs)
    {
        if (t is null || Delivered(order)) return null;
        // No ETA before pickup, because a courier position at the shop says nothing about arrival.
        if (Clean(order.Courier?.PickedUpAt) is null) return null; // курьер ещё при магазине
        var age = AgeSec(t, nowMs);
        // A point without "at" or older than TrackStaleSec yields no ETA at all.
        if (age is not { } a || a > TrackStaleSec) return null;
        if (t.EtaMin is { } e)
            return new DeliveryEta(System.Math.Max(0, (int)System.Math.Round(e - a / 60.0, System.MidpointRounding.AwayFromZero)), false);
        if (t.Lat is not { } la || t.Lng is not { } ln
            || order.Delivery?.Lat is not { } dla || order.Delivery?.Lng is not { } dln) return null;
        return StraightEtaMinutes(HaversineKm(la, ln, dla, dln)) is { } min
            ? new DeliveryEta(min, true) : null;
    }

    /// <summary>POD-данные заказа из неизвестных полей: <c>proof</c> (<c>pinStatus</c>,
    /// <c>pinVerifiedAt</c>, <c>photoStatus</c>, <c>photoKey</c>, <c>override = {reason, by}</c>)
    /// и <c>proofOfDelivery</c> (<c>pinFailures</c>, <c>pinBlocked</c>, <c>pin</c>,
    /// <c>pinIssuedAt</c>). Без каких-либо POD-меток — null: секция скрыта целиком.</summary>
    public static DeliveryPodView? Pod(OrderFile order)
    {
        var proof = Unknown(order, "proof");
        var pod = Unknown(order, "proofOfDelivery");
        var delivered = Delivered(order);
        var ov = O(proof, "override");
        // Fractional counts are floored and negatives become 0. A missing field means 0.
        var failures = N(pod, "pinFailures") is { } f ? System.Math.Max(0, (int)System.Math.Floor(f)) : 0;
        // Only a JSON true blocks. A string "true" or a number does not.
        var blocked = pod is { } p && p.TryGetProperty("pinBlocked", out var b) && b.ValueKind == JsonValueKind.True;
        var pin = S(pod, "pin")?.ToLowerInvariant();
        // PIN is awaited only after it was issued, while its mode is not "off", and until
        // delivery.
        var awaitingPin = S(pod, "pinIssuedAt") is not null && pin is not null && pin != "off" && !delivered;
        var v = new DeliveryPodView(
            S(proof, "pinStatus")?.ToLowerInvariant(),
            ParseIsoMs(S(proof, "pinVerifiedAt")),
            S(ov, "reason"),
            S(ov, "by")?.ToLowerInvariant(),
            S(proof, "photoStatus")?.ToLowerInvariant(),
            S(proof, "photoKey"),
            failures,
            blocked,
            awaitingPin);
        // The POD section is hidden only when every mark is absent. Failures count as a mark only
        // when ShowFailures allows them for the delivery state.
        return v.PinStatus is null && v.PhotoStatus is null && !v.ShowFailures(delivered)
               && string.IsNullOrWhiteSpace(v.PhotoKey) && !v.PinAwaiting && v.OverrideReason is null
            ? null
            : v;
    }

    /// <summary>Сводка для UI: шаги + последняя отметка + ETA + POD. Трек и ETA —
    /// только пока курьер в пути.</summary>
    public static DeliveryProgressView View(OrderFile order, DeliveryTrackPoint? track, long nowMs)
    {
        var delivered = Delivered(order);
        var st = Clean(order.Status)?.ToLowerInvariant();
        var stopped = !delivered && st is not null && TerminalStopped.Contains(st);
        // Live tracking requires an assigned courier (Sub) and an order that is not delivered,
        // stopped, closed or returning. Track, age, staleness and ETA are all gated on this.
        var live = !delivered && !stopped
                   && Clean(order.Courier?.Sub) is not null
                   && !OrderStatuses.IsClosed(st)
                   && st != "returning";
        // A track from a different courier is dropped before any use. Its courier name is used
        // only when the order itself has none.
        var mine = track is not null && TrackMatches(order, track) ? track : null;
        var age = AgeSec(mine, nowMs);
        return new DeliveryProgressView(
            Clean(order.Courier?.Name) ?? mine?.CourierName,
            Steps(order),
            live,
            delivered,
            stopped,
            live ? mine : null,
            live ? age : null,
            live && age is { } a && a > TrackStaleSec,
            live ? Eta(order, mine, nowMs) : null,
            Pod(order));
    }

    /// <summary>Путь GET-запроса с domain, orderId и, если задан, brand.</summary>
    public static string Query(string path, string domain, string orderId, string brand)
    {
        // Domain and order id are trimmed and upper-cased. Brand is only trimmed. All three are
        // URL-escaped.
        var q = $"{path}?domain={System.Uri.EscapeDataString(domain.Trim().ToUpperInvariant())}"
                + $"&orderId={System.Uri.EscapeDataString(orderId.Trim().ToUpperInvariant())}";
        return string.IsNullOrWhiteSpace(brand) ? q : q + "&brand=" + System.Uri.EscapeDataString(brand.Trim());
    }

    // ---------- Человекочитаемое (форматирование — слой UI) ----------

    /// <summary>Подпись шага из переводимой таблицы.</summary>
    public static string StepLabel(DeliveryProgressText s, DeliveryStep st) => st switch
    {
        DeliveryStep.Assigned => s.StepAssigned,
        DeliveryStep.Picked => s.StepPicked,
        DeliveryStep.Onway => s.StepOnway,
        _ => s.StepDelivered,
    };

    /// <summary>Свежесть трека: null (меньше минуты) / «{n} мин назад» / «{h} ч {m} мин назад».</summary>
    public static string? Ago(DeliveryProgressText s, int sec)
    {
        // Integer division truncates. For example, 119 s gives 1 min, and 3725 s gives 62 min,
        // shown as 1 h 2 min. Under 60 s yields null, which LastPoint shows as "now".
        var m = sec / 60;
        if (m < 1) return null;
        return m < 60
            ? s.MinAgo.Replace("{n}", m.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
            : s.HourAgo
                .Replace("{h}", (m / 60).ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
                .Replace("{m}", (m % 60).ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal);
    }

    /// <summary>Меньше минуты — «сейчас», иначе — отметка с «{age}».</summary>
    public static string LastPoint(DeliveryProgressText s, int sec)
    {
        var age = Ago(s, sec);
        return age is null ? s.LastPointNow : s.LastPoint.Replace("{age}", age, System.StringComparison.Ordinal);
    }

    /// <summary>«ETA: ~{min} мин» / «≈ {min} мин» (по прямой) / «скоро» при нуле.</summary>
    public static string EtaText(DeliveryProgressText s, DeliveryEta e)
        => e.Minutes > 0
            ? (e.StraightLine ? s.EtaStraight : s.Eta)
                .Replace("{min}", e.Minutes.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
            : s.EtaSoon;

    /// <summary>Метка верификации PIN.</summary>
    public static string? PinText(DeliveryProgressText s, string? status) => status switch
    {
        "verified" => s.PinVerified,
        "wrong" => s.PinWrong,
        "missing" => s.PinMissing,
        "skipped" => s.PinSkipped,
        "not_issued" => s.PinNotIssued,
        "system" => s.PinSystem,
        _ => status,
    };

    /// <summary>Метка фото; неизвестный статус выводится как есть.</summary>
    public static string? PhotoText(DeliveryProgressText s, string? status) => status switch
    {
        "uploaded" => s.PhotoUploaded,
        "pending" => s.PhotoPending,
        "failed" => s.PhotoFailed,
        "none" => s.PhotoNone,
        _ => status,
    };

    /// <summary>«Причина: {r} · кем закрыто».</summary>
    public static string? OverrideText(DeliveryProgressText s, DeliveryPodView p)
    {
        // Unknown reason codes are shown verbatim.
        var reason = p.OverrideReason switch
        {
            "closed_by_dispatcher" => s.ClosedByDispatcherReason,
            var r => r,
        };
        // Any actor other than "owner" is labelled as the dispatcher.
        var by = p.OverrideBy switch
        {
            null => null,
            "owner" => s.ByOwner,
            _ => s.ByDispatcher,
        };
        var parts = new[]
        {
            reason is null ? null : s.Reason.Replace("{r}", reason!, System.StringComparison.Ordinal),
            by,
        }.OfType<string>().ToList();
        // With neither a reason nor an actor, there is no override line.
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>«{n}/5 неверных попыток» / «Блокировка».</summary>
    public static string FailuresText(DeliveryProgressText s, DeliveryPodView p)
        => p.Blocked ? s.Blocked
            : s.Failures
                .Replace("{n}", p.Failures.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal)
                .Replace("{max}", PodPinMaxFailures.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal);
}
