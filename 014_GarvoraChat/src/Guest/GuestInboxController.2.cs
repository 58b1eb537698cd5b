/*
 * Keeps an immutable GuestInboxState snapshot for an operator's guest-chat inbox and replaces it
 * under a lock through Update, which stamps the clock and raises Changed. StartAsync picks a
 * location and, only on the first start, launches the socket and a poll loop; it then loads the
 * location's list and settings alongside the operator registry. Socket signals, polling,
 * foreground changes and post-send timers all lead to RefreshAsync, which reloads the list and
 * then the open conversation. Actions patch state at once and restore the earlier values if the
 * API call throws. Background work goes through Spawn, so failures are logged and IdleAsync can
 * wait for it.
 */
using System.Text.Json;
using Garvora.Core.Media;
using Garvora.Core.Net;
using Garvora.Core.Push;
using Garvora.Core.Support;

namespace Garvora.Chat.Guest;

/// <summary>Контроллер inbox'а гостевого чата: список диалогов, чат, заметки и действия.</summary>
public sealed class GuestInboxController : IAsyncDisposable
{
    /// <summary>
    /// A burst of socket signals collapses into one silent refresh 400 ms after the last signal.
    /// </summary>
    private static readonly TimeSpan SignalDebounce = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Settle waits 1.5 s before its first refresh and then 3 s more before an optional second one,
    /// 4.5 s in total.
    /// </summary>
    private static readonly TimeSpan SettleFirst = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan SettleSecond = TimeSpan.FromMilliseconds(3000);
    /// <summary>
    /// The poll interval is picked before each wait: 2 minutes while the socket is connected and 30
    /// seconds otherwise.
    /// </summary>
    private static readonly TimeSpan PollConnected = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PollOffline = TimeSpan.FromSeconds(30);

    private readonly GuestChatApi _api;
    private readonly IGuestChatSocket _socket;
    /// <summary>
    /// Millisecond clock, used to stamp NowMs on every update and to time pending cards.
    /// </summary>
    private readonly Func<long> _now;
    private readonly Func<TimeZoneInfo> _zone;
    /// <summary>
    /// Every timed wait goes through this delegate, so cancelling its token ends the wait with
    /// OperationCanceledException.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ICoreLog _log;
    /// <summary>
    /// The three sources below are swapped only under _gate and cancelled after the lock is
    /// released.
    /// </summary>
    private CancellationTokenSource? _poll;
    private CancellationTokenSource? _heartbeat;
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Set by the first StartAsync and cleared by StopAsync, so the socket and polling start once
    /// per start/stop cycle.
    /// </summary>
    private bool _observing;
    private readonly object _gate = new();
    /// <summary>
    /// Parent of every linked source and the token for all API calls; DisposeAsync cancels it, and
    /// Alive checks it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Continuations created by Spawn; guarded by locking the list itself, not _gate.
    /// </summary>
    private readonly List<Task> _background = [];
    private GuestInboxState _state = new();
    /// <summary>
    /// Read and written with Interlocked because the heartbeat loop reads it on another thread; it
    /// stays at 120 s until the registry supplies a value.
    /// </summary>
    private long _heartbeatMs = 120000L;

    public GuestInboxState State
    {
        // Each read takes the lock, so two reads in one method can return different snapshots if
        // an Update runs between them.
        get { lock (_gate) return _state; }
    }

    public event Action<GuestInboxState>? Changed;

    public bool InForeground
    {
        // True while a heartbeat source exists and has not been cancelled; the poll loop only
        // refreshes while this holds.
        get { lock (_gate) return _heartbeat is { IsCancellationRequested: false }; }
    }

    /// <param name="now">Часы (мс), для моковых тестов.</param>
    /// <param name="zone">Часовой пояс, для моковых тестов.</param>
    /// <param name="delay">Ожидание, для моковых тестов: без него тесты ждали бы вживую.</param>
    public GuestInboxController(
        GuestChatApi api,
        IGuestChatSocket socket,
        Func<long>? now = null,
        Func<TimeZoneInfo>? zone = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ICoreLog? log = null)
    {
        _api = api;
        _socket = socket;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _zone = zone ?? (() => TimeZoneInfo.Local);
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _log = log ?? NullCoreLog.Instance;
        // These handlers are detached again in DisposeAsync.
        _socket.StateChanged += OnSocketState;
        _socket.Signal += OnSignal;
    }

    /// <summary>
    /// f runs under _gate, so it must not block or call Update; NowMs is overwritten after f.
    /// Changed fires outside the lock with the snapshot this call produced, so handlers may read
    /// State or call back into the controller.
    /// </summary>
    private GuestInboxState Update(Func<GuestInboxState, GuestInboxState> f)
    {
        GuestInboxState after;
        lock (_gate)
        {
            _state = f(_state) with { NowMs = _now() };
            after = _state;
        }
        Changed?.Invoke(after);
        return after;
    }

    /// <summary>Запуск: выбор локейшна, подписка на сокет и опрос списка.</summary>
    public async Task StartAsync(string myEmail, IReadOnlyList<GuestChatLocation> locations,
        string? preferredLocationId = null)
    {
        var before = State;
        // Keeps the current location if it is still offered, else the preferred one if offered,
        // else the first, else "". Example: current "b" missing, preferred "c" present, so "c" is
        // chosen.
        var locId = locations.Any(l => l.Id == before.LocationId)
            ? before.LocationId
            : preferredLocationId is { } p && locations.Any(l => l.Id == p) ? p : null;
        locId ??= locations.FirstOrDefault()?.Id ?? "";
        var locChanged = locId != before.LocationId;
        var loadAny = locChanged || myEmail != before.MyEmail;
        // A location change resets every per-location field; otherwise only identity and the
        // location list are replaced.
        var after = Update(s => locChanged
            ? s with
            {
                Started = true, MyEmail = myEmail, Locations = locations, LocationId = locId,
                Entries = [], Loaded = false, ChatEnabled = null, Canned = [], ActiveId = "",
                Conversation = null, Pending = [],
            }
            : s with { Started = true, MyEmail = myEmail, Locations = locations, LocationId = locId });
        var first = false;
        lock (_gate)
        {
            first = !_observing;
            _observing = true;
        }
        if (first)
        {
            _socket.Start();
            StartPolling();
        }
        // Loads when the location or operator changed, or when the list was never loaded.
        if (loadAny || !after.Loaded)
        {
            // Локейшн и реестр операторов независимы: грузятся параллельно.
            await Task.WhenAll(LoadLocationAsync(), LoadOperatorStatusesAsync());
        }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? poll, heart;
        // Sources are detached under the lock and cancelled outside it; _observing is cleared so
        // the next StartAsync restarts the socket and polling.
        lock (_gate)
        {
            poll = _poll;
            heart = _heartbeat;
            _poll = null;
            _heartbeat = null;
            _observing = false;
        }
        poll?.Cancel();
        heart?.Cancel();
        await _socket.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are removed first so no new signal can spawn work. Cancelling _life then stops
        // every linked loop and in-flight call before the socket is stopped.
        _socket.StateChanged -= OnSocketState;
        _socket.Signal -= OnSignal;
        await _life.CancelAsync();
        await StopAsync();
    }

    public async Task SelectLocationAsync(string id)
    {
        // Selecting the current location does nothing and keeps its state.
        if (id == State.LocationId)
        {
            return;
        }
        Update(s => s with
        {
            LocationId = id, Entries = [], Loaded = false, ChatEnabled = null,
            Canned = [], ActiveId = "", Conversation = null, Pending = [],
        });
        await LoadLocationAsync();
    }

    public void SelectView(GuestInboxView view) => Update(s => s with { View = view });

    /// <summary>
    /// An empty Notice means no notice is shown.
    /// </summary>
    public void ClearNotice() => Update(s => s with { Notice = "" });

    /// <summary>Перечитывает список диалогов текущего локейшна и открытый диалог.</summary>
    public async Task RefreshAsync(bool silent = false)
    {
        var loc = State.Location;
        if (loc is null)
        {
            return;
        }
        if (!silent)
        {
            // Silent refreshes from polling, signals and settle timers leave the Loading flag
            // alone.
            Update(s => s with { Loading = true });
        }
        try
        {
            var inbox = await _api.InboxAsync(loc.Id, loc.Domain, _life.Token);
            // The result is dropped if the location changed during the request.
            if (State.LocationId != loc.Id)
            {
                return;
            }
            Update(s => s with
            {
                Loading = false,
                Loaded = true,
                Entries = inbox.Conversations.Values.ToList(),
                MediaBaseUrl = inbox.MediaBaseUrl.Length > 0 ? inbox.MediaBaseUrl : s.MediaBaseUrl,
            });
            // The open conversation is reloaded after the list, so both reflect the same refresh.
            await ReloadConversationAsync();
        }
        catch (Exception e) when (Alive(e))
        {
            // Loaded is set even on failure so the screen leaves its first-load state; a silent
            // refresh keeps the existing Notice.
            Update(s => s with { Loading = false, Loaded = true, Notice = silent ? s.Notice : Code(e) });
        }
    }

    public async Task OpenAsync(string conversationId)
    {
        var loc = State.Location;
        if (loc is null)
        {
            return;
        }
        // Reopening the active conversation keeps its shown messages and pending cards instead of
        // blanking them.
        var same = conversationId == State.ActiveId;
        Update(s => s with
        {
            ActiveId = conversationId,
            Conversation = same ? s.Conversation : null,
            Pending = same ? s.Pending : [],
            ConversationLoading = !same,
            Entries = [.. s.Entries.Select(e => e.ConversationId == conversationId ? e with { UnreadByOperator = 0 } : e)],
        });
        // Mark-read runs in the background; its failure is only logged by Spawn.
        Spawn(() => _api.MarkReadAsync(loc.Domain, loc.Id, conversationId, _life.Token));
        await ReloadConversationAsync();
    }

    public void Close() => Update(s => s with
    {
        ActiveId = "", Conversation = null, Pending = [], ConversationLoading = false,
    });

    /// <summary>
    /// Перезагружает текущий диалог с сервера и сверяет с ним карточки «отправляется».
    /// </summary>
    private async Task ReloadConversationAsync()
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        // With no location or no open conversation there is nothing to reload.
        if (loc is null || cid.Length == 0)
        {
            return;
        }
        try
        {
            var conv = await _api.ConversationAsync(loc.Domain, cid, _life.Token);
            // The result is dropped if another conversation was opened meanwhile.
            if (State.ActiveId != cid)
            {
                return;
            }
            Update(s => s with
            {
                Conversation = conv,
                ConversationLoading = false,
                MediaBaseUrl = conv.MediaBaseUrl.Length > 0 ? conv.MediaBaseUrl : s.MediaBaseUrl,
                Pending = GuestInboxLogic.ReconcilePending(s.Pending, conv.Messages, _now(), 30000L),
            });
        }
        catch (Exception e) when (Alive(e))
        {
            if (State.ActiveId != cid)
            {
                return;
            }
            var code = Code(e);
            Update(s => s with
            {
                ConversationLoading = false,
                Notice = code is "Not found" or "http_404" ? "conversation_not_found" : code,
            });
        }
    }

    public async Task SendAsync(string text, bool asNote)
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        var body = text.Trim();
        // The text is trimmed; empty text is accepted only for a note. Example: "  " as a reply
        // returns, as a note it sends "".
        if (loc is null || cid.Length == 0 || (body.Length == 0 && !asNote))
        {
            return;
        }
        // Карточка «отправляется» — до ответа: оператор видит, что сообщение в пути.
        // Заметка в пузыри не попадает — её локальная карточка была бы без толку, уходит так.
        var pending = !asNote
            ? new PendingMessage { Id = Guid.NewGuid().ToString("N"), Text = body, CreatedAt = _now() }
            : null;
        if (pending is not null)
        {
            // The card is appended to the list; it does not replace earlier cards.
            Update(s => s with { Pending = [.. s.Pending, pending] });
        }
        try
        {
            if (asNote)
            {
                await _api.NoteAsync(loc.Domain, cid, body, _life.Token);
                // После заметки диалог перечитывается с сервера.
                await ReloadConversationAsync();
            }
            else
            {
                await _api.SendReplyAsync(loc.Domain, cid, body, _life.Token);
                // Карточка «отправляется» остаётся до сверки с сервером при следующих обновлениях.
                Settle();
            }
        }
        catch (Exception e) when (Alive(e))
        {
            // The card added above is filtered out and the error code shown; the exception is
            // rethrown so the caller sees it too.
            Update(s => s with { Pending = s.Pending.Where(p => p != pending).ToList(), Notice = Code(e) });
            throw;
        }
    }

    public async Task SendAttachmentAsync(byte[] bytes, string mime, string name, int width = 0, int height = 0)
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        if (loc is null || cid.Length == 0)
        {
            return;
        }
        // Both checks run before Uploading is set; each sets a Notice and throws without
        // contacting the server.
        if (!GuestAttachmentSender.IsSupportedMime(mime))
        {
            Update(s => s with { Notice = "unsupported_mime" });
            throw new GuestChatApiException("unsupported_mime");
        }
        // The length is compared as ulong against BinaryVault.MaxBytes.
        if ((ulong)bytes.LongLength > BinaryVault.MaxBytes)
        {
            Update(s => s with { Notice = "file_too_large" });
            throw new GuestChatApiException("file_too_large");
        }
        Update(s => s with { Uploading = true });
        try
        {
            await GuestAttachmentSender.SendAsync(_api, loc.Domain, cid, bytes, mime, name, width, height, _life.Token);
            // Uploading is cleared on success here and on failure in the catch, so it never stays
            // set after an error.
            Update(s => s with { Uploading = false });
            // Своё вложение отдельно не подтягивается — его принесёт следующий опрос или сигнал сокета.
        }
        catch (Exception e) when (Alive(e))
        {
            Update(s => s with { Uploading = false, Notice = Code(e) });
            throw;
        }
    }

    /// <summary>
    /// Assigns to the operator's lower-case address; UnassignAsync passes "" to clear the assignee.
    /// </summary>
    public Task TakeMineAsync() => AssignAsync(State.MyEmailLc);

    public Task UnassignAsync() => AssignAsync("");

    public Task AssignAsync(string email) => ActionAsync(
        e => e with { Assignee = email },
        c => c with { Assignee = email },
        (loc, cid, me) => _api.AssignAsync(loc.Domain, loc.Id, cid, email, me, _life.Token));

    public Task SetStatusAsync(string status) => ActionAsync(
        e => e with { Status = status, SnoozedUntil = status == "resolved" ? "" : e.SnoozedUntil },
        c => c with { Status = status },
        (loc, cid, me) => _api.StatusAsync(loc.Domain, loc.Id, cid, status, me, _life.Token));

    public Task SnoozeAsync(GuestInboxLogic.SnoozePreset preset)
    {
        // The deadline is computed once from the clock and time zone, so the local patch and the
        // server get the same string.
        var until = GuestInboxLogic.SnoozeUntilIso(preset, _now(), _zone());
        return ActionAsync(
            e => e with { SnoozedUntil = until },
            c => c with { SnoozedUntil = until },
            (loc, cid, _) => _api.SnoozeAsync(loc.Domain, cid, until, _life.Token));
    }

    public Task UnsnoozeAsync() => ActionAsync(
        e => e with { SnoozedUntil = "" },
        c => c with { SnoozedUntil = "" },
        (loc, cid, _) => _api.SnoozeAsync(loc.Domain, cid, "", _life.Token));

    private async Task ActionAsync(
        Func<GuestInboxEntry, GuestInboxEntry> patch,
        Func<GuestConversation, GuestConversation> patchConv,
        Func<GuestChatLocation, string, string, Task> call)
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        // Actions need an open conversation in a known location.
        if (loc is null || cid.Length == 0)
        {
            return;
        }
        var me = State.MyEmailLc;
        // Оптимистично: строки меняются сразу, сервер позже может возразить — тогда откат.
        var before = State;
        Update(s => s with
        {
            Busy = true,
            Entries = [.. s.Entries.Select(e => e.ConversationId == cid ? patch(e) : e)],
            Conversation = s.Conversation is { } c ? patchConv(c) : null,
        });
        try
        {
            await call(loc, cid, me);
            Update(s => s with { Busy = false });
            // After success a silent refresh runs in the background to pick up the server's view.
            Spawn(() => RefreshAsync(silent: true));
        }
        catch (Exception e) when (Alive(e))
        {
            Update(s => s with
            {
                Busy = false,
                Entries = before.Entries,
                Conversation = before.Conversation,
                Notice = Code(e),
            });
            throw;
        }
    }

    /// <summary>Два отложенных обновления после отправки: второе — только если карточки «отправляется» остались.</summary>
    private void Settle()
    {
        Spawn(async () =>
        {
            // Cancelling _life ends either wait with OperationCanceledException, which Spawn does
            // not log.
            await _delay(SettleFirst, _life.Token);
            await RefreshAsync(silent: true);
            await _delay(SettleSecond, _life.Token);
            // The second refresh runs only if some pending card has not yet been reconciled.
            if (State.Pending.Count > 0)
            {
                await RefreshAsync(silent: true);
            }
        });
    }

    // ---- Открытие диалога из пуша: сначала текущий локейшн, затем остальные.
    public async Task OpenFromPushAsync(string conversationId)
    {
        if (conversationId.Length == 0)
        {
            return;
        }
        var st = State;
        // A conversation already in the current list is opened directly.
        if (st.Entries.Any(e => e.ConversationId == conversationId))
        {
            await OpenAsync(conversationId);
            return;
        }
        // The current location is tried first; OrderBy is stable, so the others keep their order.
        foreach (var loc in st.Locations.OrderBy(l => l.Id == st.LocationId ? 0 : 1))
        {
            GuestInboxResponse inbox;
            try
            {
                inbox = await _api.InboxAsync(loc.Id, loc.Domain, _life.Token);
            }
            catch (Exception e) when (Alive(e))
            {
                // A location whose inbox fails to load is skipped.
                continue;
            }
            if (!inbox.Conversations.ContainsKey(conversationId))
            {
                continue;
            }
            Update(s => s with
            {
                LocationId = loc.Id,
                Loaded = true,
                Entries = inbox.Conversations.Values.ToList(),
                MediaBaseUrl = inbox.MediaBaseUrl.Length > 0 ? inbox.MediaBaseUrl : s.MediaBaseUrl,
                View = s.View == GuestInboxView.Resolved ? GuestInboxView.Open : s.View,
            });
            // Settings are reloaded only when the location changed, and without awaiting them.
            if (loc.Id != st.LocationId)
            {
                Spawn(() => LoadSettingsAsync(loc));
            }
            await OpenAsync(conversationId);
            return;
        }
        // Reached only when no location lists the conversation.
        Update(s => s with { Notice = "conversation_not_found" });
    }

    // ---- Свой статус оператора: онлайн или оффлайн.
    public async Task SetMyStatusAsync(bool online)
    {
        // Повтор того же выбора — no-op: сервер от него только вздрогнет (повторный онлайн
        // перезапускает заход, повторный оффлайн — письмо про оффлайн).
        var target = online ? "online" : "offline";
        // Repeating the current choice returns before any request.
        if (target == State.MyStatus)
        {
            return;
        }
        var email = State.MyEmailLc;
        var prev = State.MyStatus;
        // Оптимистично: статус меняется сразу, при ошибке — откат.
        Update(s => s with { MyStatus = target });
        try
        {
            await _api.SetOperatorStatusAsync(email, online, _life.Token);
            // The registry reload may replace MyStatus with the server's chosen value.
            await LoadOperatorStatusesAsync();
        }
        catch (Exception e) when (Alive(e))
        {
            // The previous status is restored and the error rethrown.
            Update(s => s with { MyStatus = prev, Notice = Code(e) });
            throw;
        }
    }

    /// <summary>Экран на переднем плане: сердцебиение и немедленное обновление списка.</summary>
    public void OnForeground()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // A running heartbeat makes this a no-op, so repeated calls never start a second loop.
            if (_heartbeat is { IsCancellationRequested: false })
            {
                return;
            }
            // Linked to _life so disposal also stops the heartbeat.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _heartbeat = cts;
        }
        // The loop is not tracked by Spawn; it absorbs its own cancellation.
        _ = HeartbeatLoopAsync(cts.Token);
        // An immediate silent refresh catches up on changes missed while in the background.
        Spawn(() => RefreshAsync(silent: true));
    }

    /// <summary>Экран в фон: сердцебиение останавливается, список обновляется только по сигналам сокета.</summary>
    public void OnBackground()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _heartbeat;
            _heartbeat = null;
        }
        // Cancelled outside the lock; InForeground turns false as soon as the field is cleared.
        cts?.Cancel();
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var email = State.MyEmailLc;
                // Without an address the request is skipped, but the loop still waits and retries.
                if (email.Length > 0)
                {
                    try
                    {
                        // Passing null sends a heartbeat without changing the choice; an empty
                        // Chosen keeps the current status.
                        var me = (await _api.SetOperatorStatusAsync(email, null, ct)).Chosen;
                        // Выбор мог поменяться с другого устройства того же ящика.
                        Update(s => s with { MyStatus = me.Length > 0 ? me : s.MyStatus });
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // A failed heartbeat is logged and the loop continues; only cancellation
                        // ends it.
                        _log.Debug("guest-inbox", "heartbeat: " + e.GetType().Name);
                    }
                }
                // The interval is read every round, so a new registry value applies from the next
                // wait.
                await _delay(TimeSpan.FromMilliseconds(Interlocked.Read(ref _heartbeatMs)), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- Реестр операторов: их статусы и интервал сердцебиения.
    public async Task LoadOperatorStatusesAsync()
    {
        try
        {
            var list = await _api.OperatorStatusesAsync(_life.Token);
            // The server value is clamped to 30–300 s. Example: 10 becomes 30000 ms, 600 becomes
            // 300000 ms.
            Interlocked.Exchange(ref _heartbeatMs, Math.Clamp(list.HeartbeatSec, 30, 300) * 1000L);
            Update(s =>
            {
                // The own entry is matched by exact comparison with MyEmailLc; without a match
                // MyStatus is kept.
                var me = list.Operators.FirstOrDefault(o => o.Email == s.MyEmailLc);
                return s with { Operators = list.Operators, MyStatus = me?.Chosen ?? s.MyStatus };
            });
        }
        catch (Exception e) when (Alive(e))
        {
            _log.Debug("guest-inbox", "operator-status: " + e.GetType().Name);
        }
    }

    private async Task LoadLocationAsync()
    {
        var loc = State.Location;
        if (loc is null)
        {
            return;
        }
        // The list refresh and the settings load run in parallel.
        await Task.WhenAll(RefreshAsync(silent: false), LoadSettingsAsync(loc));
    }

    private async Task LoadSettingsAsync(GuestChatLocation loc)
    {
        try
        {
            var s = await _api.SettingsAsync(loc.Id, _life.Token);
            // Settings for a location no longer selected are dropped.
            if (State.LocationId != loc.Id)
            {
                return;
            }
            Update(st => st with
            {
                ChatEnabled = s?.Enabled ?? false,
                Canned = s?.CannedResponses ?? [],
                Labels = s?.Labels ?? [],
                RoutingOperators = s?.Routing.Operators ?? [],
            });
        }
        catch (Exception e) when (Alive(e))
        {
            _log.Debug("guest-inbox", "settings: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Connected also picks the poll interval.
    /// </summary>
    private void OnSocketState(WsState st) => Update(s => s with { Connected = st == WsState.Connected });

    private void OnSignal(GuestChatSignal sig)
    {
        // A signal without a location applies to any location; one for another location is
        // ignored.
        if (sig.LocationId.Length > 0 && sig.LocationId != State.LocationId)
        {
            return;
        }
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Each signal cancels the previous wait, so only the last signal within 400 ms leads
            // to a refresh.
            _debounce?.Cancel();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _debounce = cts;
        }
        Spawn(async () =>
        {
            await _delay(SignalDebounce, cts.Token);
            await RefreshAsync(silent: true);
        });
    }

    private void StartPolling()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Any earlier poll loop is cancelled before its replacement starts.
            _poll?.Cancel();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _poll = cts;
        }
        _ = PollLoopAsync(cts.Token);
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _delay(State.Connected ? PollConnected : PollOffline, ct);
                // In the background no polling refresh runs; only socket signals trigger refreshes
                // then.
                if (InForeground)
                {
                    await RefreshAsync(silent: true);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Spawn(Func<Task> work)
    {
        Task t;
        try
        {
            // A synchronous throw from work is turned into a faulted task so it is logged like any
            // other failure.
            t = work();
        }
        catch (Exception e)
        {
            t = Task.FromException(e);
        }
        // The continuation never faults, so IdleAsync never throws because of background failures;
        // cancellations are not logged.
        var tracked = t.ContinueWith(
            x =>
            {
                var ex = x.Exception?.GetBaseException();
                if (ex is not null and not OperationCanceledException)
                {
                    _log.Debug("guest-inbox", "фон: " + ex.GetType().Name);
                }
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        lock (_background)
        {
            // Finished tasks are pruned on every call, keeping the list to work still running.
            _background.RemoveAll(x => x.IsCompleted);
            _background.Add(tracked);
        }
    }

    internal async Task IdleAsync()
    {
        // It loops because awaited work can spawn more, such as the refreshes in Settle; it
        // returns once nothing is unfinished.
        while (true)
        {
            Task[] tasks;
            lock (_background)
            {
                tasks = _background.Where(t => !t.IsCompleted).ToArray();
            }
            if (tasks.Length == 0)
            {
                return;
            }
            await Task.WhenAll(tasks);
        }
    }

    private bool Alive(Exception e)
        => e is not OperationCanceledException || !_life.IsCancellationRequested;

    /// <summary>
    /// Errors that are not API errors, including cancellation while alive, become "send_failed".
    /// </summary>
    private static string Code(Exception e) => e is GuestChatApiException g ? g.Code : "send_failed";
}
