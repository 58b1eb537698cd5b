using System.Text.Json.Nodes;

using Garvora.Tsd.Shell;
using Garvora.Sync;

namespace Garvora.Tsd.Tasks;

/// <summary>
/// Контроллер экранов задач: лист задач + офлайн-кеш + маршрутизация.
///
/// Сеть, кеш и часы впрыснуты. Экран поверх него — лишь отображение и проводка
/// кликов; логика статусов/маршрута/кеша тестируется без UI.
/// </summary>
public sealed class TasksController
{
    public const string OfflineEmpty = "offline_empty";

    readonly ITasksBackend _backend;
    readonly ITasksCache _cache;
    readonly TsdSessionClient.Who _who;
    readonly string _scope;
    readonly System.Func<TsdOperationKind, bool> _installed;
    readonly System.Func<long> _clock;
    readonly System.Func<string> _newId;
    readonly object _lock = new();

    TasksState _state = new();

    /// <param name="scope">Область кеша: ключ кеша — <c>(scope, mine)</c>.</param>
    public TasksController(
        ITasksBackend backend, ITasksCache cache, TsdSessionClient.Who who, string scope,
        System.Func<TsdOperationKind, bool> installed,
        System.Func<long>? clock = null, System.Func<string>? newId = null)
    {
        _backend = backend;
        _cache = cache;
        _who = who;
        _scope = scope;
        _installed = installed;
        _clock = clock ?? (() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _newId = newId ?? (() => Uuid7.Generate(System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    /// <summary>Контроллер для активного склада: кеш — в каталоге приложения,
    /// доступность экрана — по установленным операциям.</summary>
    public static TasksController For(TsdOperationContext ctx) => new(
        new TsdTasksBackend(ctx.Api),
        FileTasksCache.In(ctx.Runtime.Layout),
        ctx.Who, ctx.Scope,
        k => ctx.Registry.Installed.Contains(k));

    public TasksState State { get { lock (_lock) { return _state; } } }

    /// <summary>Состояние изменилось (вызывающий шлёт в UI-поток).</summary>
    public event System.Action? Changed;

    /// <summary>Мой слушатель (<c>sub</c>) — порядок листа считается от него.</summary>
    public string MySub => _who.Sub;

    void Update(System.Func<TasksState, TasksState> f)
    {
        lock (_lock) { _state = f(_state); }
        Changed?.Invoke();
    }

    /// <summary>Переключение «мои» / «все».</summary>
    public void SetMine(bool mine) => Update(s => s with { Mine = mine });

    /// <summary>Задача в фокусе.</summary>
    public void Focus(string? taskId) => Update(s => s with { FocusId = taskId });

    /// <summary>Загрузка листа. Удачная — в кеш; сетевой отказ — из кеша нужного
    /// режима с временем сохранения, чтобы вид был явно офлайновым; кеша нет —
    /// ошибка <see cref="OfflineEmpty"/>. Прочий отказ — <c>unauthorized</c>.</summary>
    public async Task RefreshAsync()
    {
        var mine = State.Mine;
        Update(s => s with { Loading = true });

        // The mode is captured before the await, so the response is cached and applied under the
        // mode that was requested even if SetMine flips it meanwhile.
        switch (await _backend.ListAsync(_who.WarehouseId, mine).ConfigureAwait(false))
        {
            case TsdApiResult<JsonObject>.Ok ok:
                // Only a successful response is cached; the save time comes from the injected
                // clock, so tests can fix it.
                _cache.Save(_scope, mine, ok.Value.ToJsonString(), _clock());
                Apply(ok.Value, null);
                break;
            case TsdApiResult<JsonObject>.Network:
                var hit = _cache.Load(_scope, mine);
                // A cache entry that no longer parses is treated like no entry at all and ends in
                // OfflineEmpty.
                var cached = hit is null ? null : TsdJson.ParseObject(hit.Value.Json);
                // Cached data keeps its SavedAtMs so the view can show it is offline; fresh data
                // passes null instead.
                if (cached is not null) Apply(cached, hit!.Value.AtMs);
                else Update(s => s with { Loading = false, SavedAtMs = null, Error = OfflineEmpty });
                break;
            case TsdApiResult<JsonObject>.Failed f:
                Update(s => s with { Loading = false, Error = f.Code });
                break;
            // Any result other than Ok, Network or Failed is reported as unauthorized.
            default:
                Update(s => s with { Loading = false, Error = "unauthorized" });
                break;
        }
    }

    void Apply(JsonObject o, System.Int64? savedAt)
    {
        // The list is always reordered relative to my own sub, never the server order as received.
        var tasks = TaskRouting.Ordered(TsdTaskItem.ParseList(o), _who.Sub);
        Update(s => s with
        {
            Tasks = tasks, CanAssign = TsdJson.Bool(o, "canAssign") == true,
            Loading = false, SavedAtMs = savedAt, Error = null,
        });
    }

    /// <summary>Взять задачу и вернуть экран её операции.
    ///
    /// Вызывающий обязан выполнить <see cref="TakeOutcome.Open"/>; контроллер
    /// решает только, что открыть.</summary>
    public async Task<TakeOutcome> TakeAsync(TsdTaskItem t)
    {
        var route = TaskRouting.Route(t);
        if (route.Operation is not { } op || !_installed(op)) return new TakeOutcome.NoScreen();

        // An existing task session is reused; a new id is generated only when the route needs a
        // session and the task has none.
        var sessionId = route.TakeWithSession ? t.SessionId ?? _newId() : null;
        var body = Base(t);
        if (sessionId is not null) body["sessionId"] = sessionId;

        var refreshAfter = false;
        Update(s => s with { BusyId = t.Id });
        try
        {
            // Each command gets its own freshly generated id, separate from any session id
            // generated above.
            switch (await _backend.CommandAsync("take", body, _newId()).ConfigureAwait(false))
            {
                case TsdApiResult<JsonObject>.Ok ok:
                    var fresh = TsdTaskItem.Parse(TsdJson.Obj(ok.Value, "task"));
                    if (fresh is not null) Replace(fresh);
                    // session_open_failed проверяется раньше наличия sessionId
                    var sid = TsdJson.Str(ok.Value, "sessionId") ?? fresh?.SessionId;
                    // The session_open_failed code wins even when a sessionId is present, so the
                    // screen is not opened on a session that failed to open.
                    return TsdJson.Str(ok.Value, "code") == "session_open_failed"
                        ? new TakeOutcome.TakenNoSession(fresh)
                        : !route.TakeWithSession ? new TakeOutcome.Open(op, route.JoinSessionId, fresh)
                        : sid is null ? new TakeOutcome.TakenNoSession(fresh)
                        : new TakeOutcome.Open(op, sid, fresh);
                case TsdApiResult<JsonObject>.Failed f:
                    // Only task_taken triggers a list reload; other refusals leave the list as it
                    // is.
                    refreshAfter = f.Code == "task_taken";      // подхватить то, что взяли
                    return new TakeOutcome.Refused(f.Code);
                case TsdApiResult<JsonObject>.Network:
                    return new TakeOutcome.Offline();
                default:
                    return new TakeOutcome.Refused("unauthorized");
            }
        }
        finally
        {
            Update(s => s with { BusyId = null });
            // The reload runs after BusyId is cleared, so the list never shows the task as busy
            // while reloading.
            if (refreshAfter) await RefreshAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Открыть экран задачи. Есть рабочая сессия — сразу с ней; маршрут
    /// без сессии — без take; иначе сперва take.</summary>
    public Task<TakeOutcome> OpenAsync(TsdTaskItem t)
    {
        var route = TaskRouting.Route(t);
        if (route.Operation is not { } op || !_installed(op))
            return Task.FromResult<TakeOutcome>(new TakeOutcome.NoScreen());
        var sid = TaskRouting.WorkSession(t);
        // With a working session the screen opens directly and no take command is sent.
        if (sid is not null) return Task.FromResult<TakeOutcome>(new TakeOutcome.Open(op, sid, t));
        return route.TakeWithSession ? TakeAsync(t)
            : Task.FromResult<TakeOutcome>(new TakeOutcome.Open(op, null, t));
    }

    /// <summary>Снять («release») / сдать («done»): ответ несёт обновлённую задачу
    /// — строка перерисуется без перезагрузки листа.</summary>
    public async Task<TsdApiResult<JsonObject>> CommandAsync(TsdTaskItem t, TaskAction action)
    {
        var name = action switch
        {
            TaskAction.Release => "release",
            TaskAction.Done => "done",
            _ => throw new System.ArgumentOutOfRangeException(nameof(action), action,
                "command: только release/done"),
        };
        Update(s => s with { BusyId = t.Id });
        try
        {
            var r = await _backend.CommandAsync(name, Base(t), _newId()).ConfigureAwait(false);
            // A response without a parsable task leaves the list unchanged; the result is still
            // returned to the caller.
            if (r is TsdApiResult<JsonObject>.Ok ok &&
                TsdTaskItem.Parse(TsdJson.Obj(ok.Value, "task")) is { } task) Replace(task);
            return r;
        }
        finally { Update(s => s with { BusyId = null }); }
    }

    JsonObject Base(TsdTaskItem t) => new()
    {
        ["warehouseId"] = t.WarehouseId.Length > 0 ? t.WarehouseId : _who.WarehouseId,
        ["taskId"] = t.Id,
        ["stationId"] = _who.StationId,
    };

    void Replace(TsdTaskItem task)
    {
        Update(st => st with
        {
            // порядок листа — от МОЕГО sub
            Tasks = TaskRouting.Ordered(
                st.Tasks.Select(x => x.Id == task.Id
                    ? task with { ForMe = task.ForMe || st.Tasks.FirstOrDefault(y => y.Id == task.Id)?.ForMe == true }
                    : x),
                _who.Sub),
        });
    }

    /// <summary>Лист в форме ответа сервера: <c>ok</c>, <c>tasks</c>, <c>canAssign</c>.</summary>
    public static JsonObject ListJson(IEnumerable<JsonObject> tasks, bool canAssign = false) => new()
    {
        ["ok"] = true,
        ["tasks"] = new JsonArray(tasks.Select(t => (JsonNode?)t.DeepClone()).ToArray()),
        ["canAssign"] = canAssign,
    };
}
