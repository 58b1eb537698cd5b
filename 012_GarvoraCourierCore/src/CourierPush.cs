using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Courier.Core;

/// <summary>Нулевой приёмник: без платформы push-сигнала нет.</summary>
public sealed class NullCourierPush : ICourierPush
{
    public static readonly NullCourierPush Instance = new();
    public event Action<IReadOnlyDictionary<string, string>>? Signal { add { } remove { } }
    public Task SyncAsync(bool force = false, CancellationToken ct = default) => Task.CompletedTask;
    public Task<int> RefreshInboxAsync(CancellationToken ct = default) => Task.FromResult(0);
    /// <summary>
    /// Sign-out still runs the local clear so session data is wiped without a platform.
    /// </summary>
    public Task SignOutAsync(Func<Task> clear, CancellationToken ct = default) => clear();
    public Task<bool> ShouldPresentAsync(IReadOnlyDictionary<string, string> data, CancellationToken ct = default) =>
        Task.FromResult(true);
}

/// <summary>Локализованные строки уведомления о заказе курьера. <see cref="Ru"/> — текущий дефолт приложения.</summary>
public sealed record CourierPushTexts(string NewOrder, string ReadyForPickup, string Delivery,
    string OrderFallback, string TotalPrefix, string OpenApp)
{
    public static readonly CourierPushTexts Ru = new(
        NewOrder: "Новый заказ · {0}",
        ReadyForPickup: "Готов к выдаче · {0}",
        Delivery: "Доставка · {0}",
        OrderFallback: "Заказ",
        TotalPrefix: "сумма: ",
        OpenApp: "Откройте приложение");
}

/// <summary>Чистое содержимое локального уведомления о заказе — без типов платформы.</summary>
public sealed record CourierPushContent(CourierPushKind Kind, string Title, string Body, string? OrderId);

/// <summary>Проекция заказного data-only push → текст локального уведомления. Только чтение `data` (`orderId`,
/// `orderNumber`, `type`, опц. `title`/`body`/`address`/`totalAmount`) и локальные строки — без сетевых вызовов.</summary>
public static class CourierPushNotification
{
    /// <summary>Код типа (<c>type</c> data-only payload) → тип уведомления. Неизвестный код — как обновление заказа.</summary>
    public static CourierPushKind KindOf(string? type) => type switch
    {
        "order:new" => CourierPushKind.NewOrder,
        "order:ready" or "order:awaiting_pickup" => CourierPushKind.ReadyForPickup,
        _ => CourierPushKind.Delivery,
    };

    /// <summary>Локальное уведомление из заказного push — чистая проекция <c>data</c>, без сетевых вызовов.</summary>
    public static CourierPushContent Compose(IReadOnlyDictionary<string, string> data, CourierPushTexts? texts = null)
    {
        var t = texts ?? CourierPushTexts.Ru;
        var kind = KindOf(data.GetValueOrDefault("type"));
        // An empty orderNumber still yields "#" rather than the fallback; only a missing key uses
        // OrderFallback.
        var order = data.TryGetValue("orderNumber", out var number) ? $"#{number}" : t.OrderFallback;
        // A pushed title wins even when empty; otherwise the kind picks the template, e.g. type
        // "order:new", orderNumber "42" gives "Новый заказ · #42".
        var title = data.TryGetValue("title", out var pushTitle) ? pushTitle : string.Format(
            CultureInfo.InvariantCulture,
            kind switch { CourierPushKind.NewOrder => t.NewOrder, CourierPushKind.ReadyForPickup => t.ReadyForPickup, _ => t.Delivery },
            order);
        var fromBody = data.GetValueOrDefault("body");
        // A whitespace-only body counts as absent and falls back to the address/total summary.
        var body = fromBody is { Length: > 0 } && !string.IsNullOrWhiteSpace(fromBody)
            ? fromBody
            : Summary(data.GetValueOrDefault("address"), data.GetValueOrDefault("totalAmount"), t);
        var idRaw = data.GetValueOrDefault("orderId");
        // An empty orderId is normalised to null so callers check for one absent state only.
        var orderId  = idRaw is { Length: > 0 } ? idRaw : null;
        return new CourierPushContent(kind, title, body, orderId);
    }

    /// <summary>Тело уведомления = адрес + сумма через « · ». Если обоих нет — строка «Откройте приложение».</summary>
    private static string Summary(string? address, string? total, CourierPushTexts t)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(address)) parts.Add(address);
        if (!string.IsNullOrWhiteSpace(total)) parts.Add(t.TotalPrefix + total);
        // E.g. address "Lenina 5" and total "900" give "Lenina 5 · сумма: 900"; with neither, the
        // OpenApp text.
        return parts.Count > 0 ? string.Join(" · ", parts) : t.OpenApp;
    }

    /// <summary>Решение «показать ли локальное уведомление»: сначала фильтр платформы
    /// (<see cref="ICourierPush.ShouldPresentAsync"/>), затем только для свернутого приложения.</summary>
    public static async Task<bool> ShouldShowAsync(ICourierPush push, IReadOnlyDictionary<string, string> data,
        bool appForeground, CancellationToken ct = default)
    {
        // The platform filter runs first and can veto even for a backgrounded app; foreground
        // state is checked only after it.
        if (!await push.ShouldPresentAsync(data, ct).ConfigureAwait(false)) return false;
        // На переднем плане уведомление не показывается.
        return !appForeground;
    }
}

/// <summary>Матрица возможностей курьера: live-feed, push, геобродкаст или только pull.</summary>
public static class CourierCapability
{
    /// <summary>Модель возможностей. <see cref="SnapshotOnly"/> — нет ни live-feed, ни push: остаётся только pull.</summary>
    public sealed record Model(bool ContourYc, bool LiveFeed, bool Push, bool GeoBroadcast,
        long? LastFetchMs = null)
    {
        /// <summary>Только снапшот-поллинг: без live-feed и без push.</summary>
        public bool SnapshotOnly => !LiveFeed && !Push;
        /// <summary>Баннер показывается в контуре при только-снапшоте или без геобродкаста.</summary>
        public bool ShowSnapshotBanner => ContourYc && (SnapshotOnly || !GeoBroadcast);
    }

    /// <summary>Модель по контуру: вне контура — push; геобродкаст включён.</summary>
    public static Model ForCircuit(bool contourYc, bool wsEnabled) =>
        new(contourYc, wsEnabled, !contourYc, true);

    /// <summary>Момент последнего полного pull; если чтение не полное — прежнее значение.</summary>
    public static long? RecordFetch(long? previousMs, bool fullNetworkRead, long atMs) =>
        fullNetworkRead ? atMs : previousMs;

    /// <summary>Pull доверен как чтение и нет неподтверждённых заказов.</summary>
    public static bool IsFullNetworkRead(CourierData data) =>
        data.Authoritative && data.UnconfirmedOrderIds.Count == 0;

    /// <summary>CTA разрешения трекинга: трекинг заблокирован, курьер онлайн и геобродкаст включён
    /// (без модели — показывается).</summary>
    public static bool ShowTrackingGrantCta(Model? capability, bool trackingBlocked, bool online) =>
        trackingBlocked && online && (capability?.GeoBroadcast ?? true);
}

/// <summary>Отмена и ожидание fetch-задачи.</summary>
public sealed class CourierFetchJob
{
    private CancellationTokenSource cts;

    public CourierFetchJob(Task completion, CancellationTokenSource cts)
    {
        this.cts = cts;
        Completion = completion;
    }

    public Task Completion { get; }

    /// <summary>Отменяет выполняющийся запрос; уже освобождённый источник отмены игнорируется.</summary>
    public void Cancel()
    {
        // Cancel may race with the owner disposing the source; a disposed source means nothing is
        // left to cancel.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { /* источник отмены уже освобождён */ }
    }

    public async Task JoinAsync()
    {
        // Only cancellation is swallowed; any other fault of the fetch propagates to the caller.
        try { await Completion.ConfigureAwait(false); }
        catch (OperationCanceledException) { /* отменённая задача — штатное завершение */ }
    }
}
