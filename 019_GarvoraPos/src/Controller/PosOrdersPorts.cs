using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Orders.Bridge;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using Garvora.Pos.Data;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;

namespace Garvora.Pos.Controller;

/// <summary>
/// <see cref="IPosOrdersHost"/> поверх живого <see cref="OrdersMonitorController"/>:
/// <c>Orders</c> — модель контроллера монитора, actions и загрузка заказов — его
/// репозитории, тексты — его строки.
/// </summary>
public sealed class OrdersMonitorPosHost : IPosOrdersHost
{
    private readonly OrdersMonitorController _controller;

    /// <summary>
    /// The controller is kept as given, and every member reads its current state at the time of the
    /// call.
    /// </summary>
    public OrdersMonitorPosHost(OrdersMonitorController ctl) { _controller = ctl; }

    public OrdersUi Orders => _controller.Orders;

    public void PatchLocations(Func<LocationInfo, LocationInfo> fix)
        => _controller.PatchLocations(fix);

    /// <summary>
    /// Reads whichever order the controller's detail view holds at the moment of the call.
    /// </summary>
    public OrderFile DetailOrder => _controller.Detail.Order;

    public OrderActionsRepository Actions => _controller.Actions;

    public string OrderFolder(string locationId) => _controller.OrderFolder(locationId);

    public Task<OrderFile> FetchOrderDetailsAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
        => _controller.OrdersRepository.FetchOrderDetailsAsync(domainFolder, orderId, ct);

    public Task<JsonObject?> FetchOrderCanonAsync(string domainFolder, string orderId,
        CancellationToken ct = default)
        => _controller.OrdersRepository.FetchOrderCanonAsync(domainFolder, orderId, ct);

    public Task<bool> EnsureWriterTrustAsync() => _controller.EnsureWriterTrustAsync();

    public Task RefreshAsync() => _controller.RefreshAsync();

    public Task RunOrderActionAsync(Garvora.Core.Models.OrderSummary o, string newStatus,
        bool closeOnSuccess, Func<Task<(SignalResult Result, string Id)>> block,
        Action<CanonOutcome>? onCanon = null, Action<string>? onNotSent = null)
        => _controller.RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent);

    public void ShowFlash(string text) => _controller.ShowFlash(text);

    public void ApplyRemoteAppend(string orderId, Garvora.Core.Models.OrderItem item)
        => _controller.ApplyRemoteAppend(orderId, item);

    public void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus)
        => _controller.ApplyRemoteStatusChange(orderId, lineId, workflowStatus);

    /// <summary>
    /// The text is looked up by key on each access, so it follows the controller's current strings.
    /// </summary>
    public string NoStaffAccessText => _controller.Strings["NoStaffAccess"];

    public string FlashMarkedPaidText => _controller.Strings["FlashMarkedPaid"];
}

/// <summary>
/// <see cref="MenuRepository"/> как источник меню кассы: кеш через
/// <see cref="PeekMenu"/>, свежая загрузка через <see cref="FetchMenuOrNullAsync"/>.
/// </summary>
public sealed class MenuRepositorySource : IPosMenuSource
{
    private readonly MenuRepository _repo;

    public MenuRepositorySource(MenuRepository repo) { _repo = repo; }

    public Garvora.Pos.Data.CachedMenu? PeekMenu(string domainPrefix, string locale)
        => _repo.PeekMenu(domainPrefix, locale);

    public Task<CdnMenu?> FetchMenuOrNullAsync(string domainPrefix, string locale,
        CancellationToken ct = default)
        => _repo.FetchMenuOrNullAsync(domainPrefix, locale, ct);
}

/// <summary>
/// <see cref="ProductsRepository"/> как каталог кассы: индекс остатков и его
/// обновление, если он старше заданного возраста.
/// </summary>
public sealed class ProductsRepositorySource : IPosProductsSource
{
    private readonly ProductsRepository _repo;

    public ProductsRepositorySource(ProductsRepository repo) { _repo = repo; }

    public Task<Garvora.Pos.Catalog.InventoryIndex> InventoryIndexAsync(
        CancellationToken ct = default) => _repo.InventoryIndexAsync(ct);

    public Task<Garvora.Pos.Catalog.InventoryIndex> RefreshIfOlderThanAsync(TimeSpan maxAge,
        CancellationToken ct = default) => _repo.RefreshIfOlderThanAsync(maxAge, ct);
}

/// <summary>
/// <see cref="PosViewSettingsRepository"/> как источник настроек вида кассы по отделу.
/// </summary>
public sealed class ViewSettingsRepositorySource : IPosViewSettingsSource
{
    private readonly PosViewSettingsRepository _repo;

    public ViewSettingsRepositorySource(PosViewSettingsRepository repo) { _repo = repo; }

    public Task<PosViewSettings> PeekAsync(string locationId, CancellationToken ct = default)
        => _repo.PeekAsync(locationId, ct);

    public Task<PosViewSettings> FetchAsync(string locationId, CancellationToken ct = default)
        => _repo.FetchAsync(locationId, ct);
}

/// <summary>
/// Команды смены кассы: открытие, движения денег, закрытие. Закрытие с локальными
/// итогами по умолчанию сводится к обычному закрытию.
/// </summary>
public interface IPosShiftCommands
{
    Task<ShiftJournal.Result> OpenAsync(string locationId, double openingFloat,
        string note, CancellationToken ct = default);

    Task<ShiftJournal.Result> MovementAsync(string locationId, string shiftId,
        string type, double amount, string reason, string? movementOpId = null,
        CancellationToken ct = default, string? operationId = null, SupplierPayout? payout = null);

    Task<ShiftJournal.Result> CloseAsync(string locationId, string shiftId,
        double countedCash, string note, CancellationToken ct = default);

    Task<bool> HasPendingAsync(string locationId);

    /// <summary>
    /// The default ignores the local totals. An implementation that doesn't override this method
    /// closes the shift without them.
    /// </summary>
    public Task<ShiftJournal.Result> CloseWithLocalAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local, CancellationToken ct = default)
        => CloseAsync(locationId, shiftId, countedCash, note, ct);
}

/// <summary>
/// <see cref="IPosShiftCommands"/> поверх <see cref="ShiftJournal"/>:
/// <see cref="CloseWithLocalAsync"/> передаёт в закрытие локальные итоги кассы.
/// </summary>
public sealed class ShiftJournalCommands : IPosShiftCommands
{
    private readonly ShiftJournal _journal;

    public ShiftJournalCommands(ShiftJournal journal) { _journal = journal; }

    public Task<ShiftJournal.Result> OpenAsync(string locationId, double openingFloat,
        string note, CancellationToken ct = default)
        => _journal.OpenAsync(locationId, openingFloat, note, ct);

    public Task<ShiftJournal.Result> MovementAsync(string locationId, string shiftId,
        string type, double amount, string reason, string? movementOpId = null,
        CancellationToken ct = default, string? operationId = null, SupplierPayout? payout = null)
        => _journal.MovementAsync(locationId, shiftId, type, amount, reason, movementOpId, ct,
            operationId, payout);

    public Task<ShiftJournal.Result> CloseAsync(string locationId, string shiftId,
        double countedCash, string note, CancellationToken ct = default)
        => _journal.CloseAsync(locationId, shiftId, countedCash, note, ct, null);

    public Task<ShiftJournal.Result> CloseWithLocalAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local, CancellationToken ct = default)
        => _journal.CloseAsync(locationId, shiftId, countedCash, note, ct,
            local?.ToJson());

    public Task<bool> HasPendingAsync(string locationId) => _journal.HasPendingAsync(locationId);
}

/// <summary>
/// Порты журнала кассы поверх журнала синхронизации: сущность заказа —
/// <see cref="Garvora.Sync.SignalRoutes.OrderEntity"/>.
/// </summary>
public static class PosJournalPorts
{
    /// <summary>Финансовая неопределённость по журналу заказа.</summary>
    public static Func<string, CancellationToken, Task<bool>> PaymentUncertainOf(
        Func<Garvora.Sync.SyncEngine?> engine)
        => (orderId, _) =>
        {
            // The engine is fetched on every call, so an engine created after this delegate is
            // still used. If there is no engine, no journal or no uncertainty record, the result
            // is false.
            var sync = engine();
            var journal = sync?.Journal;
            // Only the presence of an uncertainty record counts here, not its contents.
            return Task.FromResult(journal?.FinancialUncertain(
                Garvora.Sync.SignalRoutes.OrderEntity(orderId)) is not null);
        };

    /// <summary>
    /// Есть ли в журнале заказа незаблокированная запись оплаты с тем же <c>paidAt</c>.
    /// </summary>
    public static Func<string, string?, CancellationToken, Task<bool>> PaymentQueuedOf(
        Func<Garvora.Sync.SyncEngine?> engine)
        => async (orderId, paidAt, _) =>
        {
            var sync = engine();
            // With no sync engine nothing can be queued, so the answer is false.
            if (sync is null) return false;
            var records = await sync.Journal.EntityRecordsAsync(
                Garvora.Sync.SignalRoutes.OrderEntity(orderId)).ConfigureAwait(false);
            // Blocked records are not counted as queued. The values are compared as exact strings,
            // and a null paidAt matches any unblocked record whose payload has no
            // posPayment.paidAt string.
            return records.Any(r => r.State != Garvora.Sync.CommandState.Blocked
                && PaidAtOf(r.PayloadJson) == paidAt);
        };

    /// <summary>
    /// Only a string paidAt is read. A numeric value, a missing posPayment or an unparsable payload
    /// all give null.
    /// </summary>
    private static string? PaidAtOf(string? payload)
        => Garvora.Sync.JsonText.ParseObject(payload)?["posPayment"] is JsonObject payment
            && payment["paidAt"] is JsonValue val
            && val.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>Каналы фискала кассы: продажа и статус через холл отдела либо прямой
/// облачный канал.</summary>
/// <param name="LanSale">Продажа через холл отдела (HTTP).</param>
/// <param name="LanStatus">Статус холла отдела (HTTP).</param>
/// <param name="Cloud">Прямой вендорский канал с кассы.</param>
public sealed record PosFiscalChannel(
    Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? LanSale = null,
    Func<string, CancellationToken, Task<JsonNode?>>? LanStatus = null,
    IHardwareCommands? Cloud = null)
{
    /// <summary>Канала нет вовсе.</summary>
    public static PosFiscalChannel None { get; } = new();
}

/// <summary>Дельта синхронизации стола: отдел, заказ, wire-имя типа дельты
/// (<paramref name="DeltaType"/>) и тело сообщения (<paramref name="Payload"/>).
/// </summary>
public sealed record TicketSyncDelta(
    string LocationId,
    string OrderId,
    string DeltaType,
    JsonObject Payload);
