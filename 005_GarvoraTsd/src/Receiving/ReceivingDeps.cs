using Garvora.Scan.Classify;
using Garvora.Tsd.Shell;

using Garvora.Sync;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// Зависимости Приёмки. Бэкенд отдаёт фабрика <see cref="BackendFactory"/>.
/// </summary>
public sealed record ReceivingDeps(
    TsdSessionClient Client, TsdSessionClient.Who Who, ISnapshotStore Store, string Scope,
    Func<TsdSettings> Settings, IReceivingBackend Backend, IReceivingMarkingExtension Marking,
    Func<bool> Online, Action<TsdScanEventClass> Feedback,
    Func<TsdLocalSession, Task<AwaitOutcome>> Post, Action<string> OpenSession,
    Func<DateOnly>? Today = null,
    Func<Task<TsdApiResult<IReadOnlyList<TsdWarehouse>>>>? Warehouses = null)
{
    /// <summary>
    /// Фабрика бэкенда, используемая <see cref="For"/>; может быть подменена.
    /// По умолчанию — нативный Api-вызов.
    /// </summary>
    public static System.Func<TsdOperationContext, IReceivingBackend> BackendFactory { get; set; }
        = ctx => new TsdReceivingBackend(ctx.Api, ctx.Who, ctx.Locale, ctx.Runtime.Http);

    /// <summary>Классификатор модуля = тот же CodeResolver, что в Инвентаризации/BoxPack.</summary>
    public ScanClassifyOptions ClassifyOptions => CodeResolver.OptionsFor(Settings());

    /// <summary>Сборка зависимостей из контекста (хост/паспорт/тесты).</summary>
    public static ReceivingDeps For(TsdOperationContext ctx) =>
        new(ctx.Client, ctx.Who, ctx.Snapshot, ctx.Scope, () => ctx.Settings,
            BackendFactory(ctx), ReceivingMarking.ExtensionFor(ctx),
            ctx.Online, ctx.Feedback,
            s => ctx.PostAsync(s, withBase: true), id => ctx.OpenSession(TsdOperationKind.Receipt, id),
            Warehouses: () => ctx.Api.WarehousesAsync(default));
}
