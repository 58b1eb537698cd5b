using Garvora.Business.Locations;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Состояние экрана задач смены: выбранная точка, её доска задач, офлайн-снимок в сторадже
/// и изменения задач и тегов через сервер.
///
/// Доска одна на точку и общая для её персонала: у каждой точки свой список задач и
/// справочник тегов. Каждое действие — точечное изменение, а сервер в ответ присылает
/// доску, которая заменяет показанную и ложится в кэш.
/// </summary>
public sealed class ShiftTasksController
{
    private readonly ShiftTasksRepository _repo;
    private readonly IShiftTasksStore _store;
    private readonly TimeProvider _clock;

    // вид экрана, как он хранится в сторадже
    public const string ViewList = "list";

    /// <summary>
    /// Any stored view other than this value is read back as the list view.
    /// </summary>
    public const string ViewKanban = "kanban";

    // ─── состояние ─────────────────────────────────────────────────────────────────

    private IReadOnlyList<LocationInfo> _locations;

    /// <summary>Точки владельца; экран выбора точки показывает их имена.</summary>
    public IReadOnlyList<LocationInfo> Locations => _locations;

    /// <summary>Выбранная точка, или null — пока её нет среди загруженных.</summary>
    public LocationInfo CurrentLocation => _locations.FirstOrDefault(l => l.Id == LocationId);

    /// <summary>
    /// Доска выбранной точки — из офлайн-снимка или из ответа сервера.
    /// </summary>
    public ShiftBoard Board { get; private set; }

    /// <summary>Справочник тегов выбранной точки; пустой, пока доска не подгрузилась.</summary>
    public IReadOnlyList<ShiftTag> Tags => Board?.Tags ?? Array.Empty<ShiftTag>();

    /// <summary>Все задачи точки — БЕЗ фильтров.</summary>
    public IReadOnlyList<ShiftTask> AllTasks => Board?.Tasks ?? Array.Empty<ShiftTask>();

    /// <summary>
    /// Задачи, прошедшие текущие фильтры: «Скрыть выполненные» и тег.
    /// </summary>
    public IReadOnlyList<ShiftTask> Filtered => ShiftTasksLogic.Filter(AllTasks, TagFilter, HideDone);

    /// <summary>
    /// Сегодняшняя дата по местному времени часов — с ней сверяют срок задачи.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>
    /// Идёт загрузка доски с сервера — до ответа UI показывает прелоадер.
    /// </summary>
    public bool Loading { get; private set; }

    /// <summary>
    /// Мутация (добавить/обновить/удалить/теги) выполняется.
    /// </summary>
    public bool Busy { get; private set; }

    /// <summary>Выбранная точка доски. Пусто — точку ещё не подобрали.</summary>
    public string LocationId { get; private set; }

    /// <summary>
    /// Only ever ViewList or ViewKanban, because every setter maps unknown values to the list view.
    /// </summary>
    public string View { get; private set; }

    /// <summary>Скрывать ли выполненные задачи.</summary>
    public bool HideDone { get; private set; }

    /// <summary>Фильтр по тегу — <see cref="ShiftTag.Id"/>.</summary>
    public string TagFilter { get; private set; }

    /// <summary>
    /// Когда показан офлайн-снимок — время его сохранения; после ответа сервера null.
    /// </summary>
    public DateTimeOffset? SnapshotAt { get; private set; }

    /// <summary>Чем закончилась неудачная загрузка доски.</summary>
    public ShiftFailure? LoadFailure { get; private set; }

    /// <summary>
    /// Изменение вышло неуспешным — экран показывает баннер, доска не меняется.
    /// </summary>
    public event Action<ShiftNotice> Notice;

    /// <summary>
    /// Raised after each state change, including the start and end of a load or mutation. Handlers
    /// reread the properties.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Load sequence: each load takes a new value, and a successful mutation on the current
    /// location bumps it. An older load's reply can then only be cached, never shown.
    /// </summary>
    private int _loadSeq;

    public ShiftTasksController(ShiftTasksRepository repo, IShiftTasksStore store,
        TimeProvider clock = null)
    {
        _repo  = repo;
        _store = store;
        _clock = clock ?? TimeProvider.System;

        // Empty rather than null, so CurrentLocation and location selection work before
        // SetLocations is called.
        _locations = Array.Empty<LocationInfo>();

        View = ViewList;
    }

    // ─── управление ────────────────────────────────────────────────────────────────
    /// <summary>Профили грузит экран; контроллер держит их список для выбора точки.</summary>
    public void SetLocations(IReadOnlyList<LocationInfo> locations)
    {
        // Does not change or reload the selected location. The new list is consulted only when no
        // location is selected yet.
        _locations = locations;
        Raise();
    }

    /// <summary>
    /// Старт экрана задач: вид из стораджа, потом выбранная точка и её доска.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        View = _store.View == ViewKanban ? ViewKanban : ViewList;
        await RefreshAsync(ct);
    }

    /// <summary>
    /// Доска выбранной точки — с сервера. Точка подбирается, когда её ещё нет.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var loc = await EnsureLocationAsync(ct);

        if (loc == null)
        {
            // точки нет — грузить нечего
            Raise();
            return;
        }

        await LoadAsync(loc, ct);
    }

    /// <summary>
    /// Переключает выбранную точку: доска, снимок, ошибка и фильтр тега сбрасываются,
    /// выбор запоминается, и грузится доска новой точки.
    /// </summary>
    public async Task SetLocationAsync(string id, CancellationToken ct = default)
    {
        // A blank id or the current location is a no-op, so tapping the selected location keeps
        // its board and skips a reload.
        if (string.IsNullOrWhiteSpace(id) || id == LocationId) return;

        // Reset before any await, so the old location's board, error or tag filter is never shown
        // under the new id. Tags belong to each location.
        LocationId = id;
        Board = null;
        SnapshotAt = null;
        LoadFailure = null;
        TagFilter = null;

        var owner = await OwnerAsync(ct);

        // Without an owner the choice is not persisted and lasts only for this controller.
        if (owner != null) _store.SetLocationId(owner, id);

        await LoadAsync(id, ct);
    }

    public void SetView(string view)
    {
        View = view == ViewKanban ? ViewKanban : ViewList;
        // Stored without an owner or location key, unlike the selected location.
        _store.View = View;

        Raise();
    }

    public void ToggleView() => SetView(View == ViewKanban ? ViewList : ViewKanban);

    public void ToggleHideDone()
    {
        // Filters are not written to storage and reset with the controller.
        HideDone = !HideDone;
        Raise();
    }

    /// <summary>Тап по чипу тега — повторный тап того же снимает фильтр.</summary>
    public void ToggleTagFilter(string tagId)
    {
        TagFilter = TagFilter == tagId ? null : tagId;
        Raise();
    }

    // ─── мутации ───────────────────────────────────────────────────────────────────
    /// <summary>
    /// Новая задача. Пустое после обрезки название — без похода на сервер.
    /// </summary>
    public Task AddAsync(string title, string note = null, IReadOnlyList<string> tags = null,
        string status = null, string priority = null, string dueDate = null,
        CancellationToken ct = default)
    {
        var trimmedTitle = title.Trim();

        // A blank title returns before Busy is set or the server is called.
        if (trimmedTitle.Length == 0) return Task.CompletedTask;

        return MutateAsync((loc, c) =>
            _repo.AddTaskAsync(loc, trimmedTitle, note, tags, status, priority, dueDate, c), ct);
    }

    /// <summary>
    /// Меняет одну задачу на сервере.
    /// </summary>
    public Task UpdateAsync(string taskId, string title = null, string note = null,
        IReadOnlyList<string> tags = null, string status = null, string priority = null,
        string dueDate = null, int? sortOrder = null, CancellationToken ct = default)
        => MutateAsync((loc, c) =>
            _repo.UpdateTaskAsync(loc, taskId, title, note, tags, status, priority, dueDate, sortOrder, c), ct);

    public Task DeleteAsync(string taskId, CancellationToken ct = default)
        => MutateAsync((loc, c) => _repo.DeleteTaskAsync(loc, taskId, c), ct);

    /// <summary>
    /// Набор тегов целиком. Теги с пустыми именами отбрасываются.
    /// </summary>
    public Task SaveTagsAsync(IEnumerable<ShiftTag> draft, CancellationToken ct = default)
    {
        IReadOnlyList<ShiftTag> tags = ShiftTasksLogic.TagsToSave(draft);

        return MutateAsync((loc, c) => _repo.SaveTagsAsync(loc, tags, c), ct);
    }

    // ─── глаголы строки и карточки ──────────────────────────────────────────────────

    /// <summary>
    /// Отметка «Выполнена»: отметка — сразу на <c>done</c>, снятие — на <c>open</c>.
    /// </summary>
    public Task ToggleDoneAsync(ShiftTask task, CancellationToken ct = default)
        => UpdateAsync(task.Id, status: ShiftTasksLogic.ToggledStatus(task), ct: ct);

    /// <summary>
    /// Сохранение редактора — UPDATE для существующей задачи и ADD для новой; название и
    /// заметка обрезаются.
    /// </summary>
    public Task SaveEditorAsync(ShiftTask task, bool isNew, string title, string note,
        IReadOnlyList<string> tags, string priority, string dueDate, CancellationToken ct = default)
    {
        if (isNew)
            return AddAsync(title.Trim(), note.Trim(), tags, priority: priority, dueDate: dueDate, ct: ct);

        // The editor sends no status or sort order; those arguments stay null.
        return UpdateAsync(task.Id, title.Trim(), note.Trim(), tags, null, priority, dueDate, null, ct);
    }

    // ─── внутреннее ────────────────────────────────────────────────────────────────

    private async Task<string> OwnerAsync(CancellationToken ct)
    {
        if (_owner != null) return _owner;

        try
        {
            // A failure returns null without caching, so the next call asks again. Cancellation
            // still propagates.
            _owner = await _repo.OwnerIdAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }

        // An empty id counts as no owner, so no cache entry is ever keyed by an empty owner.
        if (string.IsNullOrEmpty(_owner)) _owner = null;

        return _owner;
    }

    private string _owner;

    // ─── внутренние примитивы ──────────────────────────────────────────────────────

    /// <summary>
    /// Берёт id выбранной точки — сначала сохранённую, иначе первую активную, иначе первую.
    /// На <c>null</c> экран ничего не грузит и не мутирует.
    /// </summary>
    private async Task<string> EnsureLocationAsync(CancellationToken ct)
    {
        // An already selected id is kept even when it is missing from the loaded locations.
        if (string.IsNullOrWhiteSpace(LocationId))
        {
            var owner  = await OwnerAsync(ct);
            var saved  = owner == null ? null : _store.LocationId(owner);
            var chosen = _locations.FirstOrDefault(l => l.Id == saved)
                      ?? _locations.FirstOrDefault(l => l.Active)
                      ?? _locations.FirstOrDefault();

            // With no locations loaded, the saved id is still used so the board can load.
            LocationId = chosen?.Id ?? saved;
        }

        return string.IsNullOrWhiteSpace(LocationId) ? null : LocationId;
    }

    private async Task LoadAsync(string loc, CancellationToken ct)
    {
        // эпоха: ответ читают, только если экран всё ещё на той же точке
        var seq = ++_loadSeq;

        var owner = await OwnerAsync(ct);

        // офлайн-снимок показываем сразу, не дожидаясь сервера
        if (Board == null && owner != null &&
            _store.LoadBoard(owner, loc) is { } snap &&
            TryParse(snap.Raw) is { } board)
        {
            // Reached only while no board is shown, after a switch or on the first load, so a
            // snapshot never replaces live data. An unparseable snapshot is skipped.
            Board = board;
            SnapshotAt = snap.SavedAt;
            // The snapshot may lack the tag the filter points at.
            DropStaleFilter();
        }

        Loading = true;
        Raise();

        // Прелоадер гаснет только на ответе сервера.
        var reply = await _repo.GetTasksAsync(loc, ct);

        // The sequence check catches a newer load or a mutation that replaced the board. The id
        // check catches a location switch.
        if (seq != _loadSeq || loc != LocationId)
        {
            // экран ушёл на другую точку, пока сервер отвечал, — успешный ответ всё равно
            // кладём в кэш точки loc
            if (reply.Ok && owner != null) Save(owner, loc, reply.Raw);
            // Loading is left alone, because whatever moved the sequence owns it.
            return; // ответ больше не этому экрану
        }

        Loading = false;

        // On failure the shown board, possibly a snapshot, stays, and SnapshotAt keeps its time.
        if (reply.Ok)
            Apply(owner, loc, reply);
        else
            LoadFailure = reply.Failure; // доску не трогаем

        Raise();
    }

    /// <summary>
    /// Мутация: пока идёт — <see cref="Busy"/>; успех на выбранной точке заменяет доску
    /// ответом, на другой точке — кладётся в её кэш; отказ — баннер, доска та же.
    /// </summary>
    private async Task MutateAsync(Func<string, CancellationToken, Task<ShiftReply>> call,
        CancellationToken ct)
    {
        // Resolved before Busy, so with no location nothing is shown and no notice is raised.
        var loc = await EnsureLocationAsync(ct);
        if (loc == null) return;

        // Owner may be null. The mutation still runs, but its reply is not cached.
        var owner = await OwnerAsync(ct);

        Busy = true;
        Raise();

        ShiftReply reply;

        try
        {
            reply = await call(loc, ct);
        }
        finally
        {
            // Cleared even when the call throws; the exception then reaches the caller.
            Busy = false;
        }

        if (reply.Ok)
        {
            // The user may have switched locations while the call ran.
            if (loc == LocationId)
            {
                // эпоха: ответ идущей загрузки уже не перепишет эту доску
                _loadSeq++;
                // The load just outdated will drop its reply and never clear Loading, so it is
                // cleared here.
                Loading = false;

                Apply(owner, loc, reply);
            }
            else if (owner != null)
            {
                // ответ другой точки — только в её кэш
                Save(owner, loc, reply.Raw);
            }
        }
        else
        {
            Notice?.Invoke(new ShiftNotice(reply.Failure, reply.Status, reply.Error));
        }

        Raise();
    }

    /// <summary>Принимает ответ сервера за доску и кладёт его в кэш точки.</summary>
    private void Apply(string owner, string loc, ShiftReply reply)
    {
        // A server reply is live data, so the snapshot time is cleared.
        Board = reply.Board;
        SnapshotAt = null;
        LoadFailure = null;

        DropStaleFilter();

        // The raw reply text is cached, not a re-serialised board.
        if (owner != null) Save(owner, loc, reply.Raw);
    }

    // фильтр по тегу, которого больше нет в справочнике, снимается
    private void DropStaleFilter()
    {
        // With no board yet, the filter is kept.
        if (TagFilter is { } id && Board != null && Board.Tags.All(t => t.Id != id))
            TagFilter = null;
    }

    /// <summary>
    /// The save time is taken in UTC from the injected clock.
    /// </summary>
    private void Save(string owner, string loc, string raw) =>
        _store.SaveBoard(owner, loc, new ShiftBoardSnapshot(raw, _clock.GetUtcNow()));

    // нечитаемый снимок — как будто его нет
    private static ShiftBoard TryParse(string raw)
    {
        try
        {
            // Only JSON errors are swallowed; other exceptions propagate.
            return ShiftTasksCodec.ParseBoard(raw);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void Raise() => Changed?.Invoke();
}
