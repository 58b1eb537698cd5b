namespace Garvora.Business.ShiftTasks;

using Garvora.Business.Locations;

/// <summary>
/// Сообщение контроллера для вызывающего листа: Failure/Status/Error из ShiftReply.
/// </summary>
public sealed record ShiftNotice(ShiftFailure Failure, int Status = 0, string? Error = null);

/// <summary>
/// Контроллер табло задач смены: состояние + операции «локация и табло».
///
/// StartAsync берёт вид из store и загружает табло; SetLocationAsync — смена локации (кэш + fetch),
/// RefreshAsync — перезагрузка, мутации add/update/delete/toggle-done/tags-save
/// (единый ShiftReply-исход: при успехе табло берётся из ответа, при ошибке — событие Notice).
///
/// Гонки: LoadAsync инкрементит _loadSeq — поздний сетевой ответ старой локации не затирает UI.
/// </summary>
public sealed class ShiftTasksController
{
  /// View-сегмент: плоский список / распиной по статусам.
  public const string ViewList = "list";
  public const string ViewKanban = "kanban";

  /// <summary>
  /// Mutable fields: repo and store are set once in the constructor.
  /// </summary>
  private ShiftTasksRepository _repo;
  private readonly System.TimeProvider _clock;
  private IShiftTasksStore _store;
  private IReadOnlyList<LocationInfo> _locations;
  private string? _owner;
  /// <summary>
  /// Incremented by each load and each successful mutation on the current location; a load whose
  /// number no longer matches drops its reply.
  /// </summary>
  private int _loadSeq;

  public ShiftTasksController(
    ShiftTasksRepository repo, IShiftTasksStore store, System.TimeProvider? clock = null)
  {
    _repo = repo;
    _store = store;
    _clock = clock ?? System.TimeProvider.System;
    _locations = [];
    View = ViewList;
  }

  /// <summary>Любое состояние контроллера (все свойства ниже) изменилось — страница перерисовывает UI.</summary>
  public event System.Action? Changed;

  /// <summary>Операция завершилась ошибкой — страница показывает тост/алерт.</summary>
  public event System.Action<ShiftNotice>? Notice;

  /// <summary>Текущее табло; null — ещё не загружалось / нет кэша.</summary>
  public ShiftBoard? Board { get; private set; }

  public bool Loading { get; private set; }
  public bool Busy { get; private set; }

  /// <summary>Текущая локация; null — ещё не выбрана.</summary>
  public string? LocationId { get; private set; }

  public string View { get; private set; }
  public bool HideDone { get; private set; }
  public string? TagFilter { get; private set; }

  /// <summary>Кэш показан, ждём свежее — сеть пока не ответила.</summary>
  public System.DateTimeOffset? SnapshotAt { get; private set; }

  /// <summary>Последняя загрузка провалилась — страница показывает заглушку.</summary>
  public ShiftFailure? LoadFailure { get; private set; }

  /// <summary>Список локаций, переданный через SetLocations.</summary>
  public IReadOnlyList<LocationInfo> Locations => _locations;

  /// <summary>Выбранная локация или null.</summary>
  public LocationInfo? CurrentLocation =>
    _locations.FirstOrDefault(l => l.Id == LocationId);

  public IReadOnlyList<ShiftTag> Tags => Board?.Tags ?? [];
  public IReadOnlyList<ShiftTask> AllTasks => Board?.Tasks ?? [];

  /// <summary>Видимые по текущим фильтрам (метка и скрытие завершённых).</summary>
  public IReadOnlyList<ShiftTask> Filtered => ShiftTasksLogic.Filter(AllTasks, TagFilter, HideDone);

  /// <summary>Сегодня (локальные часы) — «Сегодня/Просрочено» на странице и в презентере.</summary>
  public System.DateOnly Today => System.DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

  /// <summary>Страница кладёт сюда список локаций.</summary>
  public void SetLocations(IReadOnlyList<LocationInfo> locations)
  {
    _locations = locations;
    Raise();
  }

  /// <summary>Первый вход: вид из store; табло — из кэша, затем сеть.</summary>
  public async System.Threading.Tasks.Task StartAsync(
    System.Threading.CancellationToken ct = default)
  {
    // Any stored value other than kanban falls back to list.
    View = _store.View == ViewKanban ? ViewKanban : ViewList;
    await RefreshAsync(ct);
  }

  public async System.Threading.Tasks.Task RefreshAsync(
    System.Threading.CancellationToken ct = default)
  {
    var loc = await EnsureLocationAsync(ct);
    // Raise still fires so the page can render the no-location state.
    if (loc is null) { Raise(); return; } // локаций нет — пустое состояние страницы
    await LoadAsync(loc, ct);
  }

  /// <summary>Смена локации: выбор запоминается для владельца, табло перезагружается.</summary>
  public async System.Threading.Tasks.Task SetLocationAsync(
    string id, System.Threading.CancellationToken ct = default)
  {
    // Re-selecting the current location is a no-op and does not reload.
    if (string.IsNullOrWhiteSpace(id) || id == LocationId) return;
    LocationId = id;
    // Clearing the board lets LoadAsync fall back to this location's cache.
    Board = null;        // чужое табло не показываем — только своё (или заглушку)
    SnapshotAt = null;
    LoadFailure = null;
    TagFilter = null;    // фильтр — про список, не про локацию

    var owner = await OwnerAsync(ct);
    // The choice is remembered only when an owner id could be resolved.
    if (owner is not null) _store.SetLocationId(owner, id);
    await LoadAsync(id, ct);
  }

  public void SetView(string view)
  {
    // Unknown view names normalise to list before being stored.
    View = view == ViewKanban ? ViewKanban : ViewList;
    _store.View = View;
    Raise();
  }

  public void ToggleView() => SetView(View == ViewKanban ? ViewList : ViewKanban);

  public void ToggleHideDone()
  {
    HideDone = !HideDone;
    Raise();
  }

  /// <summary>Фильтр строкой по id метки; повторный тап снимает.</summary>
  public void ToggleTagFilter(string tagId)
  {
    TagFilter = TagFilter == tagId ? null : tagId;
    Raise();
  }

  // --- мутации (null = «не менять») ---

  public System.Threading.Tasks.Task AddAsync(string title,
    string? note = null, IReadOnlyList<string>? tags = null, string? status = null,
    string? priority = null, string? dueDate = null, System.Threading.CancellationToken ct = default)
  {
    var t = title.Trim();
    // Whitespace-only titles are dropped silently, with no Notice.
    if (t.Length == 0) return System.Threading.Tasks.Task.CompletedTask; // пустой заголовок — не в API
    return MutateAsync((loc, c) => _repo.AddTaskAsync(loc, t, note, tags, status, priority, dueDate, c), ct);
  }

  public System.Threading.Tasks.Task UpdateAsync(string taskId,
    string? title = null, string? note = null, IReadOnlyList<string>? tags = null,
    string? status = null, string? priority = null, string? dueDate = null, int? sortOrder = null,
    System.Threading.CancellationToken ct = default)
    => MutateAsync((loc, c) => _repo.UpdateTaskAsync(loc, taskId, title, note, tags, status, priority, dueDate, sortOrder, c), ct);

  public System.Threading.Tasks.Task DeleteAsync(string taskId, System.Threading.CancellationToken ct = default)
    => MutateAsync((loc, c) => _repo.DeleteTaskAsync(loc, taskId, c), ct);

  public System.Threading.Tasks.Task SaveTagsAsync(
    System.Collections.Generic.IEnumerable<ShiftTag> draft, System.Threading.CancellationToken ct = default)
  {
    var tags = ShiftTasksLogic.TagsToSave(draft);
    return MutateAsync((loc, c) => _repo.SaveTagsAsync(loc, tags, c), ct);
  }

  /// <summary>Тап по статус-кружку на плоском списке: переключить статус.</summary>
  public System.Threading.Tasks.Task ToggleDoneAsync(ShiftTask task, System.Threading.CancellationToken ct = default)
    => UpdateAsync(task.Id, status: ShiftTasksLogic.ToggledStatus(task), ct: ct);

  /// <summary>Режим редактора: new → task_add; иначе task_update со всеми полями (title и note
  ///  обрезаются здесь).</summary>
  public System.Threading.Tasks.Task SaveEditorAsync(ShiftTask task, bool isNew,
    string title, string note, System.Collections.Generic.IReadOnlyList<string> tags,
    string priority, string dueDate, System.Threading.CancellationToken ct = default)
    => isNew
      ? AddAsync(title.Trim(), note.Trim(), tags, priority: priority, dueDate: dueDate, ct: ct)
      : UpdateAsync(task.Id, title: title.Trim(), note: note.Trim(), tags: tags, priority: priority, dueDate: dueDate, ct: ct);

  private async System.Threading.Tasks.Task<string?> OwnerAsync(System.Threading.CancellationToken ct)
  {
    if (_owner is not null) return _owner;
    // Failures other than cancellation yield null without caching, so the next call retries;
    // cancellation propagates.
    try { _owner = await _repo.OwnerIdAsync(ct); }
    catch (System.Exception e) when (e is not System.OperationCanceledException) { return null; }
    // An empty owner id is treated as none and reset, so it is asked for again.
    return _owner is { Length: > 0 } ? _owner : (_owner = null);
  }

  /// <summary>Если локация ещё не выбрана — берём личный выбор; иначе первую активную или первую из списка.</summary>
  private async System.Threading.Tasks.Task<string?> EnsureLocationAsync(System.Threading.CancellationToken ct)
  {
    // An already chosen location wins over the saved one.
    if (!string.IsNullOrWhiteSpace(LocationId))
      return LocationId;

    var owner = await OwnerAsync(ct);
    var saved = owner is null ? null : _store.LocationId(owner);
    var match = _locations.FirstOrDefault(l => l.Id == saved);
    // Order: saved choice if still listed, then first active, then first at all.
    var chosen = match ?? _locations.FirstOrDefault(l => l.Active) ?? _locations.FirstOrDefault();
    // With an empty list the saved id is still used, even though it is not in Locations.
    LocationId = chosen?.Id ?? saved;
    return string.IsNullOrWhiteSpace(LocationId) ? null : LocationId;
  }

  /// <summary>Кэш по ключу владельца и id локации, затем сеть.</summary>
  private async System.Threading.Tasks.Task LoadAsync(string loc, System.Threading.CancellationToken ct)
  {
    // Taken before any await so a later load or mutation can supersede this one.
    var seq = ++_loadSeq;
    var owner = await OwnerAsync(ct);

    // Кэш — только если табло ещё не показано.
    if (Board is null && owner is not null)
    {
      // The cache is read only when nothing is shown, so a refresh never swaps a fresh board for
      // an older snapshot.
      var snapshot = _store.LoadBoard(owner, loc);
      // A corrupt snapshot counts as no cache rather than an error.
      var cached = snapshot is null ? null : TryParse(snapshot.Raw);
      if (cached is not null)
      {
        Board = cached;
        // SnapshotAt non-null means the shown board is cached and not yet confirmed by the
        // network.
        SnapshotAt = snapshot!.SavedAt;
        DropStaleFilter();
      }
    }

    Loading = true;
    Raise();

    var reply = await _repo.GetTasksAsync(loc, ct);

    // Either a newer load or mutation ran, or the location changed; Loading is left for that newer
    // operation to clear.
    if (seq != _loadSeq || loc != LocationId)
    {
      // Локацию успели переключить — свежий ответ всё равно кэшируем под ключом loc.
      if (reply.Ok && owner is not null) Save(owner, loc, reply.Raw);
      return;
    }

    Loading = false;
    // On failure the previous board, possibly cached, stays on screen alongside LoadFailure.
    if (reply.Ok)
      Apply(owner, loc, reply);
    else
      LoadFailure = reply.Failure;

    Raise();
  }

  /// <summary>Общий исход мутаций: сервер кладёт board в тот же ответ.</summary>
  private async System.Threading.Tasks.Task MutateAsync(
    System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<ShiftReply>> call,
    System.Threading.CancellationToken ct)
  {
    // May pick a location as a side effect if none was chosen yet.
    var loc = await EnsureLocationAsync(ct);
    if (loc is null) return;

    var owner = await OwnerAsync(ct);
    Busy = true;
    Raise();

    ShiftReply reply;
    // Busy is reset even if the call throws; the exception still propagates without a Notice.
    try { reply = await call(loc, ct); } finally { Busy = false; }

    if (reply.Ok)
    {
      // Compared after the await: the user may have switched location during the request.
      if (loc == LocationId)
      {
        // A load started earlier would otherwise overwrite this newer board.
        _loadSeq++; // мутация — свежее любого in-flight снимка
        Loading = false;
        Apply(owner, loc, reply);
      }
      else if (owner is not null)
      {
        Save(owner, loc, reply.Raw); // локацию поменяли за время запроса
      }
    }
    else
    {
      // Failed mutations leave the board unchanged; only the notice is raised.
      Notice?.Invoke(new ShiftNotice(reply.Failure, reply.Status, reply.Error));
    }

    Raise();
  }

  private void Apply(string? owner, string loc, ShiftReply reply)
  {
    Board = reply.Board;
    SnapshotAt = null;
    LoadFailure = null;
    // Must run after Board is replaced, since it checks the new tag list.
    DropStaleFilter();
    if (owner is not null) Save(owner, loc, reply.Raw);
  }

  /// <summary>Фильтр по удалённой метке не должен прятать все таски.</summary>
  private void DropStaleFilter()
  {
    var filter = TagFilter;
    // Example: filter "t2" with board tags {t1, t3} clears the filter; with no board loaded the
    // filter is kept.
    if (filter is not null && Board is { } b && b.Tags.All(t => t.Id != filter))
      TagFilter = null;
  }

  private void Save(string owner, string loc, string raw) =>
    _store.SaveBoard(owner, loc, new ShiftBoardSnapshot(raw, _clock.GetUtcNow()));

  private static ShiftBoard? TryParse(string raw)
  {
    try { return ShiftTasksCodec.ParseBoard(raw); }
    catch (System.Text.Json.JsonException) { return null; } // битый кэш — как сеть упала
  }

  private void Raise() => Changed?.Invoke();
}
