using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Lookup;

/// <summary>Всё, что подкладывается экрану лукапа, — один экземпляр на операцию.</summary>
public sealed class LookupEnv
{
    private CatalogFlow? _flow;
    /// <summary>Процесс цены против скана — один на экран, как и <see cref="Flow"/>: не
    /// пересоздаётся при каждом обращении к свойству.</summary>
    private PriceCheckLogic? _logic;
    /// <summary>Снимок, из которого строка товара собирается локально, без сети.</summary>
    public required ISnapshotStore Snapshot { get; init; }
    /// <summary>Область снимка – операции, к которой он относится.</summary>
    public required string Scope { get; init; }
    /// <summary>Источник ответа сверх локального снимка.</summary>
    public required ILookupBackend Backend { get; init; }
    /// <summary>Куда буферизуются операции.</summary>
    public required CollectStore Store { get; init; }
    /// <summary>Живой признак сети.</summary>
    public required Func<bool> Online { get; init; }
    /// <summary>Мета снимка – есть, когда локальный снимок вообще есть.</summary>
    public required Func<SnapshotMeta?> Meta { get; init; }
    /// <summary>Ключ идемпотентности операций; <c>null</c> — UUIDv7 по умолчанию.</summary>
    public Func<string>? NewOpId { get; init; }
    /// <inheritdoc cref="CatalogFlow"/>
    public CatalogFlow Flow => _flow ??= new(Backend, NewOpId);
    /// <inheritdoc cref="PriceCheckLogic"/>
    public PriceCheckLogic Logic => _logic ??= new(Snapshot, Scope, Backend);

    /// <summary>Среда из контекста операции; бэкенд и буфер можно подменить.</summary>
    public static LookupEnv For(TsdOperationContext ctx, ILookupBackend? backend = null, CollectStore? store = null) => new()
    {
        Snapshot = ctx.Snapshot,
        Scope = ctx.Scope,
        Backend = backend ?? new TsdLookupBackend(ctx.Api, ctx.Who, ctx.Locale, ctx.Runtime.Http),
        Store = store ?? CollectStore.In(ctx.Runtime.Layout),
        Online = ctx.Online,
        Meta = ctx.Meta,
        ClassifyOptions = () => ctx.ClassifyOptions,
        Feedback = ctx.Feedback,
    };

    /// <summary>По умолчанию – <see cref="ScanClassifyOptions.Default"/>; в <see cref="For"/> —
    /// настройки из контекста операции.</summary>
    public Func<ScanClassifyOptions> ClassifyOptions { get; init; } = () => ScanClassifyOptions.Default;
    /// <summary>Часы в миллисекундах.</summary>
    public Func<long> Clock { get; init; } = ScanEvent.NowMs;

    /// <summary>Причина блокировки создания или <c>null</c>, когда операция разрешена или мета снимка нет.</summary>
    public LookupCreateBlock? CreateBlock()
    {
        // When there is no snapshot meta, or no BarcodeCollect entry in it, op is null and
        // creation counts as allowed.
        var op = Meta()?.Operations.GetValueOrDefault(TsdOperationKind.BarcodeCollect);
        if (op is null || op.Enabled) return null;
        // Any reason other than Forbidden, including an unknown one, is shown as an admin block.
        return op.Reason == TsdBlockReason.Forbidden
            ? LookupCreateBlock.NoRight : LookupCreateBlock.Disabled;
    }

    /// <summary>Звуковой/вибро-отклик на исход.</summary>
    public Action<TsdScanEventClass> Feedback { get; init; } = _ => { };
}
