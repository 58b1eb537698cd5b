using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Tasks;

/// <summary>
/// Пуш о назначении задачи (<c>tsd:task_assigned</c>). Разбор — чистая функция
/// над словарём данных пуша.
/// </summary>
public static class TsdTaskPush
{
    /// <summary>Тип пуша в data.</summary>
    public const string Type = "tsd:task_assigned";

    static readonly object Lock = new();
    static TsdTaskLink? _pending;

    /// <summary>Последняя ссылка, ожидающая открытия экрана.</summary>
    public static TsdTaskLink? Pending { get { lock (Lock) return _pending; } }

    /// <summary>Пришла ссылка на задачу.</summary>
    public static event Action<TsdTaskLink>? Arrived;

    public static TsdTaskLink? Parse(IReadOnlyDictionary<string, string> data)
    {
        // Missing, empty and whitespace values all count as absent.
        string? Get(string k) =>
            data.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        // новое имя (type) / старое имя (t)
        if (Get("type") != Type && Get("t") != "tsd.task.assigned") return null;
        // An explicit taskId wins over the task parameter in the link; without either there is no
        // link at all.
        var task = Get("taskId") ?? LinkParam(Get("link"), "task");
        return task is null ? null
            : new TsdTaskLink(Get("wh") ?? LinkParam(Get("link"), "warehouse"), task);
    }

    /// <summary>Параметр из query-части ссылки (<c>?task=…&amp;warehouse=…</c>).</summary>
    static string? LinkParam(string? link, string name)
    {
        // With no '?' in the link, or a null link, there is no query and the result is null.
        var query = link?.IndexOf('?') is { } i and >= 0 ? link[(i + 1)..] : null;
        return query?.Split('&')
            .Select(p => p.Split('=', 2))
            .FirstOrDefault(p => p.Length == 2 && p[0] == name && !string.IsNullOrWhiteSpace(p[1]))
            ?[1] is { } v
                ? Uri.UnescapeDataString(v)
                : null;
    }

    /// <summary>Сигнал перехода при открытом приложении: ссылка только
    /// рассылается слушателям, без сохранения.</summary>
    public static bool Signal(IReadOnlyDictionary<string, string> data)
    {
        var link = Parse(data);
        if (link is null) return false;
        // Signal does not touch Pending, so a link that no listener handles is lost.
        Arrived?.Invoke(link);
        return true;
    }

    /// <summary>Ссылка сохраняется как ожидающая и рассылается слушателям.</summary>
    public static bool Offer(IReadOnlyDictionary<string, string> data)
    {
        var link = Parse(data);
        if (link is null) return false;
        // A newer offer replaces an older one that has not been consumed; only the last link is
        // kept.
        lock (Lock) _pending = link;
        Arrived?.Invoke(link);
        return true;
    }

    /// <summary>Ожидающая ссылка из скана задачи (без склада). Получение —
    /// <see cref="Consume"/>.</summary>
    public static void OfferScan(string taskId)
    {
        var link = new TsdTaskLink(null, taskId);
        lock (Lock) _pending = link;
        Arrived?.Invoke(link);
    }

    /// <summary>Забрать ожидающую ссылку (атомарно).</summary>
    public static TsdTaskLink? Consume()
    {
        // Reading and clearing happen under one lock, so two callers can never both get the same
        // link.
        lock (Lock) { var r = _pending; _pending = null; return r; }
    }

    /// <summary>Следующий шаг по ссылке. Не готово — выбрать склад ссылки, если он
    /// доступен, иначе ждать. Готово — открыть панель задач, если склад не задан,
    /// уже текущий или недоступен; иначе выбрать склад ссылки.</summary>
    public static TaskLinkStep Step(TsdTaskLink link, bool ready,
        string? currentWarehouse, IReadOnlyCollection<string> warehouses)
        => !ready
            ? link.WarehouseId is { } wh && warehouses.Contains(wh)
                ? new TaskLinkStep.SelectWarehouse(wh)
                : new TaskLinkStep.Wait()
            : link.WarehouseId is not { } t || t == currentWarehouse || !warehouses.Contains(t)
                ? new TaskLinkStep.OpenPanel()
                : new TaskLinkStep.SelectWarehouse(t);
}

/// <summary>Шаг перехода по ссылке на задачу.</summary>
public abstract record TaskLinkStep
{
    /// <summary>Ждать.</summary>
    public sealed record Wait : TaskLinkStep;
    /// <summary>Открыть панель задач.</summary>
    public sealed record OpenPanel : TaskLinkStep;
    /// <summary>Выбрать склад ссылки.</summary>
    public sealed record SelectWarehouse(string WarehouseId) : TaskLinkStep;
}
