using System.Runtime.CompilerServices;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Marking;

/// <summary>
/// Сборка контроллера маркировки для контекста операции: бэкенд TSD и файловое хранилище на устройстве.
/// <para>Контроллер — один на сессию: состояние УПД и сбора переживает повторный вход в плитку.</para>
/// </summary>
public static class MarkingRuntime
{
    /// <summary>
    /// The weak table keys on the context instance, so a controller lives as long as its context
    /// and is not shared across contexts.
    /// </summary>
    private static readonly ConditionalWeakTable<TsdOperationContext, MarkingController> ByCtx = new();

    /// <summary>Подмена бэкенда и хранилища в тестах. <c>null</c> — собирается TSD-шный бэкенд
    /// и файловое хранилище.</summary>
    public static Func<TsdOperationContext, (IMarkingBackend Backend, IMarkingStore Store)>? Factory { get; set; }

    private static readonly object Lock = new();

    /// <summary>Контроллер маркера сессии. <paramref name="texts"/> — словарь текстов шагов.</summary>
    public static MarkingController Controller(TsdOperationContext ctx, IMarkingTexts? texts = null)
    {
        // The lock makes lookup and add atomic; without it, two callers could each build a
        // controller, and Add throws on the duplicate key.
        lock (Lock)
        {
            if (ByCtx.TryGetValue(ctx, out var shared))
                return shared;
            // A test factory, when set, replaces both the backend and the file store.
            var (backend, store) = Factory?.Invoke(ctx) ?? (new TsdMarkingBackend(ctx.Api, ctx.Who),
                new FileMarkingStore(Path.Combine(ctx.Runtime.Layout.Root, "tsd", "marking"), ctx.Who.Identity,
                    ctx.Who.WarehouseId));
            // The texts given at first creation stick; later calls for the same context ignore
            // their texts argument.
            var controller = new MarkingController(ctx.Kind, backend, store, ctx.Snapshot, ctx.Scope, ctx.Online, texts);
            ByCtx.Add(ctx, controller);
            return controller;
        }
    }
}
