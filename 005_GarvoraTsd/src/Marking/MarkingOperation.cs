using Garvora.Scan.Classify;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Marking;

/// <summary>
/// Операции семейства маркировки: приёмка маркированного по УПД — сканы КМ внутри приёмки;
/// сборка короба, ввод в оборот и разборка обёртки в её КМ — самостоятельные сессии.
/// </summary>
public static class MarkingOperation
{
    public const string PanelRelabel = "marking.relabel";

    /// <summary>Самостоятельные операции маркировки; приёмка в этот список не входит.</summary>
    public static readonly IReadOnlyList<TsdOperationKind> Kinds =
    [
        TsdOperationKind.MarkingAggregate,
        TsdOperationKind.MarkingDisaggregate,
        TsdOperationKind.MarkingIntroduce
    ];

    /// <summary>
    /// Виды, где маркер работает внутри шага приёмки: приёмка, списание, возврат.
    /// Виды вне этого множества маркеру недоступны.
    /// </summary>
    public static readonly IReadOnlySet<TsdOperationKind> Hosted = new HashSet<TsdOperationKind>
    {
        TsdOperationKind.Receipt,
        TsdOperationKind.Writeoff,
        TsdOperationKind.Return,
    };

    /// <summary>Маркировка — только для складов в РФ; метаданные склада важнее настройки точки.</summary>
    public static bool IsRu(TsdOperationContext ctx) =>
        ctx.Meta()?.Warehouse?.IsRu ?? ctx.Warehouse.IsRu;

    /// <summary>Ставит провайдера маркера приёмки <see cref="ReceivingMarking"/>: для видов из
    /// <see cref="Hosted"/> на складах РФ — контроллер сессии, иначе <c>null</c>.</summary>
    public static void InstallReceivingProvider(Func<TsdOperationContext, IMarkingTexts>? texts = null) =>
        ReceivingMarking.Provider = ctx =>
        {
            // Kinds outside Hosted, or warehouses outside the RF, get no marking extension.
            if (!Hosted.Contains(ctx.Kind) || !IsRu(ctx))
                return null;
            // Один контроллер на сессию: состояние УПД и приёмки переживает повторный вход в плитку.
            return MarkingRuntime.Controller(ctx, texts?.Invoke(ctx));
        };
}
