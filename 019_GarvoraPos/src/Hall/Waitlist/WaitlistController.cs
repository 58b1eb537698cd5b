namespace Garvora.Pos.Hall.Waitlist;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Pos.Hall;
using Garvora.Pos.Sync;
using Garvora.Sync;

/// <summary>Контроллер листа ожидания ТОЧКИ — UI зовёт в main-thread, всё ввод-вывод сразу в фон.</summary>
/// <remarks>
/// <para>
/// Состояние — <see cref="StateCell{TState}"/>, читалка-вью слушает
/// <see cref="WaitlistUiState"/>. Запись — паттерн контроллера стола:
/// «оптимистичный патч → mutate → частичный патч по файлу ИЛИ отказ + рефрешем».
/// Ошибки сети МУТИРУЮЩИХ операций — в <see cref="WaitlistUiState.Error"/>
/// (фоновые <see cref="OpenAsync"/>/<see cref="RefreshAsync"/> ошибку НЕ поднимают —
/// зелёный бейдж только по прочитанному).
/// </para>
/// <para>
/// Подсказку свободных столов этот контроллер НЕ строит.
/// </para>
/// </remarks>
public sealed class WaitlistController
{
    /// <summary>Сколько ждать появления брони в каноне для отметки «посажена».</summary>
    public static readonly TimeSpan SeatFlipWindow = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan SeatFlipPoll = TimeSpan.FromSeconds(3);

    /// <summary>Возраст чтения, после которого лист перечитывается.</summary>
    public static readonly TimeSpan SummaryStale = TimeSpan.FromSeconds(60);

    private readonly IWaitlistStore store;
    private readonly WaitlistHallPort hall;
    private readonly TimeZoneInfo? zone;
    private readonly TimeProvider? time;
    private readonly Func<TimeSpan, CancellationToken, Task>? delay;
    private readonly Action<string>? log;
    /// <summary>
    /// Seatings whose reservation was created but whose list write failed, keyed by entry id with
    /// ordinal comparison. The pairs live only in this instance's memory.
    /// </summary>
    private readonly Dictionary<string, (string RsvId, WaitlistFreeTable Table)> _partial;

    public WaitlistController(
        IWaitlistStore store,
        WaitlistHallPort hall,
        TimeZoneInfo? zone = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? log = null)
    {
        this.store = store;
        this.hall = hall;
        this.zone = zone;
        this.time = time;
        this.delay = delay;
        this.log = log;
        State = new StateCell<WaitlistUiState>(new WaitlistUiState());
        this._partial = new Dictionary<string, (string RsvId, WaitlistFreeTable Table)>(StringComparer.Ordinal);
    }

    /// <summary>Состояние листа — UI подписывается через `StateCell.Subscribe`.</summary>
    public StateCell<WaitlistUiState> State { get; }

    /// <summary>Фабрика «как в проде»: бронь посадки создаётся через
    /// <see cref="HallPanelController.CreateReservationAsync"/>, отметка «посажена» —
    /// через <see cref="HallPanelController.SeatReservationAsync"/>; брони точки для
    /// этой отметки читаются через <paramref name="readReservations"/>.</summary>
    public static WaitlistController ForHall(
        IWaitlistStore store,
        HallPanelController panel,
        Func<string, CancellationToken, Task<IReadOnlyList<Reservation>>> readReservations,
        Func<bool> online,
        Action<string>? log = null)
        => new(
            store,
            new WaitlistHallPort(
                (input, ct) => panel.CreateReservationAsync(input, ct),
                (r, ct) => panel.SeatReservationAsync(r, ct),
                readReservations,
                online),
            log: log);

    /// <summary>Текущее «сейчас» в мс (провайдер времени, для тестов).</summary>
    private long Now() => (this.time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The delay can be injected, so polling can run without waiting in real time.
    /// </summary>
    private Task Delay(TimeSpan d, CancellationToken ct)
        => (this.delay ?? Task.Delay)(d, ct);

    /// <summary>Онлайн? (для подсказки под пустым бейджом и шапки).</summary>
    public bool Online => this.hall.Online();

    /// <summary>Запись листа разрешена: сеть есть и канон прочитан.</summary>
    /// <remarks>
    /// Копия-фоллбэк (`CopyAtMs`) = РЕЖИМ ТОЛЬКО-ТАБЛО: запись запрещена, пока
    /// канон не перечитан или не перезаписан успешно.
    /// </remarks>
    public bool CanWrite => Online && !State.Value.CopyAtMs.HasValue;

    /// <summary>Прочитанная сводка (без запроса сайта — чистая проекция кэша).</summary>
    public WaitlistSummary? Summary()
    {
        var s = State.Value;
        // A summary is only produced from a canon read that has not failed, and only while online.
        if (!s.Loaded || s.LoadFailed || s.CopyAtMs is not null || !Online)
        {
            return null;
        }

        return WaitlistLogic.Summary(s.File, Now());
    }

    /// <summary>Нужно ли перечитать (другая точка / старше порога).</summary>
    public bool NeedsRefresh(string locationId)
        => !State.Value.Loading && (State.Value.LocationId != locationId || !State.Value.Loaded
                                                                          || Now() - State.Value.ReadAtMs > SummaryStale.TotalMilliseconds);

    /// <summary>Открыть/обновить чтение листа точки: канон → копия → пусто+баннер.</summary>
    /// <remarks>
    /// Ошибка ФОНОВОГО чтения в Error НЕ поднимается (зелёный бейдж только
    /// по прочитанному): LoadFailed + запись в журнал.
    /// </remarks>
    public async Task OpenAsync(string locationId, CancellationToken ct = default)
    {
        // Reopening the same location keeps the loaded list on screen during the read. A different
        // location starts from an empty file.
        var same = this.State.Value.LocationId == locationId;
        this.State.Update(s => s with
        {
            LocationId = locationId,
            Loading = true,
            Loaded = same && s.Loaded,
            File = same ? s.File : WaitlistFile.Empty,
        });

        CopyRead<WaitlistFile> read;
        try
        {
            read = await this.store.ReadAsync(locationId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Loading is reset on cancellation, because otherwise NeedsRefresh would stay false
            // forever.
            this.State.Update(s => s with { Loading = false });
            throw;
        }
        catch (Exception ex)
        {
            // Any other error becomes a Failed read rather than an exception.
            read = PosCanonRead.Failed<WaitlistFile>(ex);
        }

        if (read.State == CopyState.Failed)
        {
            this.log?.Invoke("waitlist: лист точки " + locationId + " не прочитался и копии нет: " + read.Error?.Message);
        }

        var now = this.Now();
        this.State.Update(s =>
        {
            // A read that finishes after the user switched locations is discarded.
            if (s.LocationId != locationId)
            {
                return s;
            }

            if (read.State == CopyState.Failed)
            {
                // The previous File and Loaded flag are kept. Setting ReadAtMs postpones
                // NeedsRefresh until SummaryStale elapses again.
                return s with { Loading = false, LoadFailed = true, ReadAtMs = now };
            }

            var next = s with
            {
                Loading = false,
                Loaded = true,
                LoadFailed = false,
                File = read.Value ?? WaitlistFile.Empty,
                CopyAtMs = read.State == CopyState.Cached ? read.FetchedAtMs ?? now : null,
            };
            next = next with { ReadAtMs = now };
            return next;
        });
    }

    /// <summary>Рефреш текущего чтения (pull/открытие панели/после своей записи).</summary>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        var loc = this.State.Value.LocationId;
        // With no location opened yet, this does nothing.
        return loc is null ? Task.CompletedTask : this.OpenAsync(loc, ct);
    }

    /// <summary>Скрыть баннер ошибки (после ack/завершения операции).</summary>
    public void ClearError() => this.State.Update(s => s with { Error = WaitlistError.None, ErrorTable = null });

    /// <summary>Скрыть баннер «{стол} забронирован».</summary>
    public void ClearSeated() => this.State.Update(s => s with { SeatedTable = null });

    /// <summary>Пустой черновик новой записи (валидация — на стороне диалога).</summary>
    public WaitlistEntry NewDraft()
        => new() { Id = WaitlistLogic.NewEntryId(this.Now()) };

    /// <summary>Добавить запись ожидания (черновик из диалога).</summary>
    public async Task<bool> AddAsync(WaitlistEntry draft, CancellationToken ct = default)
    {
        // The name is checked before the online and cache checks, so an empty name always reports
        // NameRequired.
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            this.State.Update(s => s with { Error = WaitlistError.NameRequired });
            return false;
        }

        // Имя — обязательное, комментарий — опционально.
        var entry = draft with
        {
            Name = Clip(draft.Name.Trim(), 120),
            Phone = Clip(draft.Phone.Trim(), 40),
            PartySize = Math.Clamp(draft.PartySize, 1, 99),
            QuotedWaitMin = Math.Clamp(draft.QuotedWaitMin, 0, 600),
            Comment = string.IsNullOrWhiteSpace(draft.Comment) ? null : Clip(draft.Comment.Trim(), 500),
        };
        this.State.Update(s => s with { Adding = true });
        // Additions pass no busy id, so they are guarded only by the Adding flag.
        try
        {
            return await this.WriteAsync(null, WaitlistLogic.Add(entry, this.Now(), this.zone), ct).ConfigureAwait(false);
        }
        finally
        {
            this.State.Update(s => s with { Adding = false });
        }
    }

    /// <summary>«Позвали»: waiting → called (сайтовый inviteEntry).</summary>
    public Task<bool> InviteAsync(WaitlistEntry e, CancellationToken ct = default)
        => this.WriteAsync(e.Id, WaitlistLogic.Invite(e.Id, this.Now()), ct);

    /// <summary>«Не пришёл»: waiting/called → no_show.</summary>
    public Task<bool> NoShowAsync(WaitlistEntry e, CancellationToken ct = default)
        => this.WriteAsync(e.Id, WaitlistLogic.NoShow(e.Id, this.Now()), ct);

    /// <summary>«Убрать» (отмена ошибочной записи): waiting/called → cancelled.</summary>
    public Task<bool> RemoveAsync(WaitlistEntry e, CancellationToken ct = default)
        => this.WriteAsync(e.Id, WaitlistLogic.Remove(e.Id, this.Now()), ct);

    /// <summary>«Вернуть» из no_show/cancelled в waiting.</summary>
    public Task<bool> RequeueAsync(WaitlistEntry e, CancellationToken ct = default)
        => this.WriteAsync(e.Id, WaitlistLogic.Requeue(e.Id, this.Now()), ct);

    /// <summary>Посадка: бронь `seated` через <see cref="WaitlistHallPort.CreateReservation"/>
    /// (фоновая отметка «посажена» у брони) → лист через mutate.
    /// Возвращает выбранный стол (UI: баннер) или null (ошибка/нет линии).</summary>
    /// <remarks>
    /// Бронь создана, а лист не записан — пара <b>entryId → (rsvId, стол)</b>
    /// остаётся в памяти контроллера; РЕТРАЙ той же строки берёт ПАРУ ИЗ ПАМЯТИ и не
    /// вызывает <see cref="WaitlistHallPort.CreateReservation"/> повторно. Лист пишется
    /// С ТОГО ЖЕ стола; успех → пара забывается.
    /// </remarks>
    public async Task<WaitlistFreeTable?> SeatAsync(WaitlistEntry entry, WaitlistFreeTable picked, CancellationToken ct = default)
    {
        var loc = this.State.Value.LocationId;
        if (loc is null)
        {
            return null;
        }

        // Seating is refused offline or on cached data, just like other writes.
        if (!this.CanWrite)
        {
            this.State.Update(s => s with { Error = WaitlistError.Offline });
            return null;
        }

        // A second tap on an entry that is already in progress is ignored without an error.
        if (this.State.Value.BusyIds.Contains(entry.Id))
        {
            return null;
        }

        this.SetBusy(entry.Id, true);
        try
        {
            // стол посадки: пара из прошлой неудачной попытки приоритетна;
            // свежая бронь — только без пары.
            var table = picked;
            string? rsvId = null;
            // A stored pair wins over the newly picked table. This makes the list record the same
            // table the existing reservation holds, and it skips creating a second reservation.
            if (this._partial.TryGetValue(entry.Id, out var pairSeat))
            {
                table = pairSeat.Table;
                rsvId = pairSeat.RsvId;
            }

            if (rsvId is null)
            {
                Reservation rsv;
                try
                {
                    rsv = await this.hall.CreateReservation(WaitlistLogic.SeatReservation(entry, table, this.Now()), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    this.log?.Invoke("waitlist: бронь посадки не создана: " + ex.Message);
                    // Failure is folded into the null check below, which also covers
                    // CreateReservation returning null.
                    rsv = null!;
                }

                if (rsv is null)
                {
                    this.State.Update(s => s with { Error = WaitlistError.SaveFailed });
                    return null;
                }

                rsvId = rsv.Id;
                // фоновая отметка брони «посажена»: опрос каждые 3 с в пределах SeatFlipWindow
                _ = this.FlipSeatedAsync(loc, rsv, CancellationToken.None);
            }

            WaitlistFile saved;
            try
            {
                saved = await this.store.MutateAsync(loc, WaitlistLogic.WithAutoClose(this.State.Value.File.Settings, this.Now(), WaitlistLogic.Seat(entry.Id, table, rsvId, this.Now())), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // бронь создана, а лист — нет: пара (entryId → rsvId+стол) остаётся
                // в памяти, ретрай той же строки берёт её и не создаёт вторую бронь.
                this.log?.Invoke("waitlist: посадка " + entry.Id + " не записалась в лист: " + ex.Message);
                // rsvId is non-null here because it came either from the stored pair or from
                // rsv.Id.
                this._partial[entry.Id] = (rsvId!, table);
                // The banner names the table so staff know a reservation already exists for it.
                this.State.Update(s => s with { Error = WaitlistError.SeatPartial, ErrorTable = table.Label });
                return null;
            }

            // The pair is dropped only after the list write succeeds.
            this._partial.Remove(entry.Id);

            // If another location was opened during the await, the result is dropped so it cannot
            // overwrite that location's list.
            this.State.Update(s => s.LocationId != loc
                ? s
                : s with
                {
                    File = saved, SeatedTable = table.Label, ReadAtMs = this.Now(), CopyAtMs = null, Loaded = true, LoadFailed = false,
                });
            return table;
        }
        finally
        {
            this.SetBusy(entry.Id, false);
        }
    }

    /// <summary>Фоновая отметка брони-родителя <c>seated</c> после посадки:
    /// опрос броней точки, пока бронь не появится, не дольше <see cref="SeatFlipWindow"/>.</summary>
    private async Task FlipSeatedAsync(string locationId, Reservation rsv, CancellationToken ct)
    {
        // With a 30 s window and a 3 s poll, and the delay coming before each read, there are at
        // most about 10 reads. The first one happens at about 3 s.
        var deadline = this.Now() + (long)SeatFlipWindow.TotalMilliseconds;
        try
        {
            while (this.Now() < deadline)
            {
                await this.Delay(SeatFlipPoll, ct).ConfigureAwait(false);
                IReadOnlyList<Reservation> all;
                try
                {
                    all = await this.hall.ReadReservations(locationId, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Read errors are swallowed and polling goes on until the deadline.
                    // OperationCanceledException falls through to the outer catch.
                    continue;
                }

                var parent = all.FirstOrDefault(r => r.Id == rsv.Id);
                if (parent is not null)
                {
                    // A reservation that is already seated is not sent again.
                    if (parent.Status == "seated")
                    {
                        return;
                    }

                    // A failure here goes to the outer catch and is only logged. There is no
                    // retry.
                    await this.hall.SeatReservation(parent, ct).ConfigureAwait(false);
                    return;
                }
            }

            this.log?.Invoke(FormattableString.Invariant($"waitlist: бронь {rsv.Id} не появилась в каноне за {SeatFlipWindow.TotalSeconds:0} с — статус «посажена» не отправлен"));
        }
        catch (Exception ex)
        {
            this.log?.Invoke("waitlist: отметка брони " + rsv.Id + " «посажена» не ушла: " + ex.Message);
        }
    }

    /// <summary>Мутация с отражением результата в состоянии.</summary>
    private async Task<bool> WriteAsync(string? busyId, Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> op, CancellationToken ct)
    {
        var loc = this.State.Value.LocationId;
        if (loc is null)
        {
            return false;
        }

        if (!this.CanWrite)
        {
            this.State.Update(s => s with { Error = WaitlistError.Offline });
            return false;
        }

        if (busyId is not null)
        {
            if (this.State.Value.BusyIds.Contains(busyId))
            {
                return false;
            }

            this.SetBusy(busyId, true);
        }

        // Settings are taken from the state at call time. Only the stored mutation is wrapped with
        // auto-close.
        var settings = this.State.Value.File.Settings;
        var now = this.Now();
        var guardedOp = WaitlistLogic.WithAutoClose(settings, now, op);
        // The optimistic patch applies the unwrapped op locally and clears any earlier error.
        this.State.Update(s => s with { File = s.File with { Entries = op(s.File.Entries) }, Error = WaitlistError.None });
        try
        {
            var saved = await this.store.MutateAsync(loc, guardedOp, ct).ConfigureAwait(false);
            // The saved file replaces the optimistic one and ends read-only mode, unless the
            // location has changed since.
            this.State.Update(s => s.LocationId != loc
                ? s
                : s with { File = saved, ReadAtMs = this.Now(), CopyAtMs = null, Loaded = true, LoadFailed = false });
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            this.log?.Invoke("waitlist: правка листа точки " + loc + " не сохранилась: " + ex.Message);
            this.State.Update(s => s with { Error = WaitlistError.SaveFailed });
            // A re-read discards the optimistic patch. OpenAsync never touches Error, so
            // SaveFailed stays visible.
            await this.RefreshAsync(ct).ConfigureAwait(false);
            return false;
        }
        finally
        {
            if (busyId is not null)
            {
                this.SetBusy(busyId, false);
            }
        }
    }

    /// <summary>Отметить запись занятой/свободной (пока занята, повторные операции над ней игнорируются).</summary>
    private void SetBusy(string id, bool on)
        => this.State.Update(s =>
        {
            // A new set is built on each update so that earlier state snapshots are not mutated.
            var busy = new HashSet<string>(s.BusyIds);
            if (on)
            {
                busy.Add(id);
            }
            else
            {
                busy.Remove(id);
            }

            return s with { BusyIds = busy };
        });

    /// <summary>
    /// Plain truncation. For example, a 130-char name keeps its first 120 chars.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>Бронь в пределах 60 мин, ещё не «посажена» (подсказка лобби).</summary>
public sealed record WaitlistSoonReserved(string RsvId, string Start, string Name, int PartySize, int MinutesUntil);

/// <summary>Пустой по каноном правилам стол → диалог «Забронирован».</summary>
/// <remarks>Столы без канона зала (`Hall` пуст) не предлагаются — нет подсказки, нет кнопки.</remarks>
public sealed record WaitlistFreeTable(string CodeId, string TableId, string HallId, string Label, int Seats);
