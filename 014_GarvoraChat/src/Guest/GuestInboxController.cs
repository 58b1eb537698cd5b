/*
 * Drives the guest chat inbox as a single GuestInboxState record: every change replaces it under
 * one lock and is then announced through Changed. StartAsync picks a location, starts the socket
 * and a poll loop, and loads the list, settings and operator statuses. Socket signals trigger a
 * debounced silent refresh, while polling refreshes only while the foreground heartbeat runs. User
 * actions change state optimistically, call the API, then either roll back to the snapshot taken
 * before or schedule delayed refreshes so server data replaces the optimistic copy. Background
 * work is tracked for IdleAsync, and _life cancels everything on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Chat.Guest;

/// <summary>
/// Входящие вкладки «Чаты». Основной механизм — сигнал по сокету и ленивая подгрузка диалога
/// при выборе. Опрос — страховка на случай залипшего сокета, а не основной способ обновления,
/// и редкий: только пока процесс на переднем плане.
/// </summary>
public sealed class GuestInboxController : IAsyncDisposable
{
    /// <summary>
    /// Quiet period after a socket signal. Each new signal cancels the previous wait, so a burst of
    /// signals within 400 ms ends in a single refresh.
    /// </summary>
    private static readonly TimeSpan SignalDebounce = TimeSpan.FromMilliseconds(400);

    /// <summary>Повторный refresh после действия: реплика печатается вслед за своим ack.</summary>
    private static readonly TimeSpan SettleFirst = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Second wait in Settle, counted after the first silent refresh completes, so the last check
    /// runs about 4.5 s after the action plus that refresh's duration.
    /// </summary>
    private static readonly TimeSpan SettleSecond = TimeSpan.FromMilliseconds(3000);

    /// <summary>
    /// Poll interval while the socket reports Connected; polling is only a fallback here.
    /// </summary>
    private static readonly TimeSpan PollConnected = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Shorter poll interval while the socket is not connected, when no signals can arrive.
    /// </summary>
    private static readonly TimeSpan PollOffline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a local ticket edit overrides server snapshots, and also the window handed to
    /// ReconcilePending; 30 000 ms is 30 seconds.
    /// </summary>
    private const long TicketEditHoldMs = 30_000;

    private readonly GuestChatApi _api;

    private readonly IGuestChatSocket _socket;

    /// <summary>
    /// Clock in Unix milliseconds, injectable so hold windows and timestamps can be controlled.
    /// </summary>
    private readonly Func<long> _now;

    /// <summary>
    /// Time zone for snooze presets, read on each snooze rather than captured once.
    /// </summary>
    private readonly Func<TimeZoneInfo> _zone;

    /// <summary>
    /// Every wait in the controller goes through this, so the loops can run without real time when
    /// it is replaced.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private readonly ICoreLog _log;

    /// <summary>
    /// Guards _state, the cancellation sources, _ticketEdit and _observing; the background task
    /// list uses its own lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Root cancellation for the controller's lifetime: API calls use its token and the poll,
    /// heartbeat and debounce sources are linked to it, so cancelling it in DisposeAsync ends them
    /// all.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    /// <summary>
    /// Continuations of spawned work, pruned of completed tasks on each Spawn and awaited by
    /// IdleAsync.
    /// </summary>
    private readonly List<Task> _background = [];

    /// <summary>
    /// Cancels the current poll loop; null while stopped.
    /// </summary>
    private CancellationTokenSource? _poll;

    /// <summary>
    /// Non-null and not cancelled exactly while foregrounded; InForeground and the poll loop depend
    /// on it.
    /// </summary>
    private CancellationTokenSource? _heartbeat;

    /// <summary>
    /// Cancels the pending debounced refresh when a newer signal arrives.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// Ticket edit still laid over server data; read through LiveTicketEdit so an expired one is
    /// dropped.
    /// </summary>
    private TicketEdit? _ticketEdit;

    private GuestInboxState _state = new();

    /// <summary>
    /// True from the first StartAsync until StopAsync, so the socket and polling start once per
    /// observing period.
    /// </summary>
    private bool _observing;

    /// <summary>
    /// Heartbeat period in ms, written by LoadOperatorStatusesAsync and read by the heartbeat loop
    /// through Interlocked; 120 000 until the server supplies its own value.
    /// </summary>
    private long _heartbeatMs = 120_000;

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
        // Both handlers are removed in DisposeAsync before the lifetime token is cancelled.
        _socket.StateChanged += OnSocketState;
        _socket.Signal += OnSignal;
    }

    public GuestInboxState State
    {
        // Returns the current snapshot; callers may hold on to it because changes replace the
        // record through with rather than editing it.
        get { lock (_gate) { return _state; } }
    }

    /// <summary>
    /// Raised after each Update, outside the lock, on whichever thread made the change.
    /// </summary>
    public event Action<GuestInboxState>? Changed;

    public bool InForeground
    {
        // True while OnForeground's heartbeat source exists and has not been cancelled.
        get { lock (_gate) { return _heartbeat is { IsCancellationRequested: false }; } }
    }

    // Каждая запись в состояние заодно обновляет NowMs.
    private GuestInboxState Update(Func<GuestInboxState, GuestInboxState> f)
    {
        GuestInboxState next;
        // f runs inside the lock on the latest state, so concurrent updates apply one after
        // another and none is lost; NowMs is stamped after f runs.
        lock (_gate) { _state = f(_state) with { NowMs = _now() }; next = _state; }
        // Invoked outside the lock so handlers can read State or call back into the controller
        // without blocking on _gate.
        Changed?.Invoke(next);
        return next;
    }

    // ───────────────────────────── жизненный цикл ─────────────────────────────

    public async Task StartAsync(string myEmail, IReadOnlyList<GuestChatLocation> locations,
                                 string? preferredLocationId = null)
    {
        // Keeps the current location if it is still listed, otherwise the preferred one if listed,
        // otherwise the first, otherwise an empty id.
        var before = State;
        var keep = locations.Any(l => l.Id == before.LocationId) ? before.LocationId : null;
        var preferred = preferredLocationId is not null && locations.Any(l => l.Id == preferredLocationId)
            ? preferredLocationId
            : null;
        // With locations A and B, current B and preferred A, B is kept; with current C, preferred
        // A wins; with current C and no preferred, A is chosen as first.
        var loc = keep ?? preferred ?? locations.FirstOrDefault()?.Id ?? "";
        var locChanged = loc != before.LocationId;
        // A different email forces a reload even when the location is unchanged.
        var needLoad = locChanged || myEmail != before.MyEmail;

        // A location change clears everything tied to the old one, including the open conversation
        // and its pending queue; otherwise only identity and the location list are replaced and
        // loaded data stays.
        var next = Update(s => locChanged
            ? s with
            {
                Started = true, MyEmail = myEmail, Locations = locations, LocationId = loc,
                Entries = [], Loaded = false, ChatEnabled = null, Canned = [],
                ActiveId = "", Conversation = null, Pending = [],
                Support = null, TicketCategory = "", TicketError = null,
            }
            : s with { Started = true, MyEmail = myEmail, Locations = locations, LocationId = loc });

        var first = false;
        // Tested and set under the lock so overlapping StartAsync calls start the socket and poll
        // loop once.
        lock (_gate) { first = !_observing; _observing = true; }
        if (first)
        {
            _socket.Start();
            StartPolling();
        }
        // Also loads when nothing changed but the inbox has not yet been marked loaded.
        if (needLoad || !next.Loaded)
            await Task.WhenAll(LoadLocationAsync(), LoadOperatorStatusesAsync());
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? poll, beat;
        lock (_gate)
        {
            // Cleared under the lock and cancelled outside it; cancellation ends the poll and
            // heartbeat loops through their OperationCanceledException handlers. Resetting
            // _observing lets a later StartAsync restart the socket and polling.
            poll = _poll; beat = _heartbeat;
            _poll = null; _heartbeat = null; _observing = false;
        }
        poll?.Cancel();
        beat?.Cancel();
        await _socket.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _socket.StateChanged -= OnSocketState;
        _socket.Signal -= OnSignal;
        // Lifetime cancellation comes first so in-flight requests and loops end, then the same
        // teardown as StopAsync.
        await _life.CancelAsync();
        await StopAsync();
    }

    public async Task SelectLocationAsync(string id)
    {
        // Re-selecting the current location does nothing; otherwise state is reset as for a
        // location change in StartAsync.
        if (id == State.LocationId) return;
        Update(s => s with
        {
            LocationId = id, Entries = [], Loaded = false, ChatEnabled = null, Canned = [],
            ActiveId = "", Conversation = null, Pending = [], Support = null, TicketCategory = "",
            TicketError = null,
        });
        // LoadLocationAsync reads the new location back from State.
        await LoadLocationAsync();
    }

    public void SelectView(GuestInboxView view) => Update(s => s with { View = view });

    /// <summary>
    /// Null becomes an empty string so Search never holds null.
    /// </summary>
    public void SetSearch(string query) => Update(s => s with { Search = query ?? "" });

    public void SetTicketCategory(string categoryId) =>
        Update(s => s with { TicketCategory = categoryId ?? "" });

    public void ClearNotice() => Update(s => s with { Notice = "" });

    /// <summary>
    /// Список — один запрос и атомарный своп; ответ для уже сменённой локали отбрасывается.
    /// Затем перечитывается открытый диалог, чтобы очередь сверилась с историей.
    /// </summary>
    public async Task RefreshAsync(bool silent = false)
    {
        // With no current location there is nothing to fetch.
        if (State.Location is not { } loc) return;
        // Silent refreshes from signals, polling and Settle leave the Loading flag alone.
        if (!silent) Update(s => s with { Loading = true });
        try
        {
            var inbox = await _api.InboxAsync(loc.Id, loc.Domain, _life.Token);
            // The location was switched while the request ran; this response belongs to the old
            // one and is discarded.
            if (State.LocationId != loc.Id) return;
            Update(s => s with
            {
                Loading = false, Loaded = true,
                Entries = HoldTicketEdit([.. inbox.Conversations.Values]),
                MediaBaseUrl = inbox.MediaBaseUrl.Length > 0 ? inbox.MediaBaseUrl : s.MediaBaseUrl,
            });
            // Rereads the open conversation so its pending queue is checked against the latest
            // history.
            await ReloadConversationAsync();
        }
        catch (Exception e) when (Alive(e))
        {
            // Loaded becomes true even on failure so the UI leaves its loading state; a silent
            // refresh keeps the existing notice.
            Update(s => s with { Loading = false, Loaded = true, Notice = silent ? s.Notice : Code(e) });
        }
    }

    public async Task OpenAsync(string conversationId)
    {
        if (State.Location is not { } loc) return;
        // Reopening the active conversation keeps its history and queue; another one starts empty
        // with ConversationLoading set.
        var same = conversationId == State.ActiveId;
        Update(s =>
        {
            return s with
            {
                ActiveId = conversationId,
                Conversation = same ? s.Conversation : null,
                Pending = same ? s.Pending : [],
                TicketError = same ? s.TicketError : null,
                ConversationLoading = !same,
                Entries = [.. s.Entries.Select(e => e.ConversationId == conversationId
                    ? e with { UnreadByOperator = 0 }
                    : e)],
            };
        });
        // Mark-read runs in the background; a failure is only logged by Spawn and does not hold up
        // loading.
        Spawn(() => _api.MarkReadAsync(loc.Domain, loc.Id, conversationId, _life.Token));
        await ReloadConversationAsync();
    }

    /// <summary>
    /// Only the conversation fields are cleared; list, location and notice stay.
    /// </summary>
    public void Close() => Update(s => s with
    {
        ActiveId = "", Conversation = null, Pending = [], ConversationLoading = false,
        TicketError = null,
    });

    private async Task ReloadConversationAsync()
    {
        // Snapshot taken before the request so the id can be compared once it returns.
        var snapshot = State;
        if (snapshot.Location is not { } loc || snapshot.ActiveId is not { Length: > 0 } cid) return;
        try
        {
            var conv = await _api.ConversationAsync(loc.Domain, cid, _life.Token);
            if (State.ActiveId != cid) return;   // диалог уже сменили — не перекрываем его историей другого
            Update(s => s with
            {
                Conversation = HoldTicketEdit(conv),
                ConversationLoading = false,
                MediaBaseUrl = conv.MediaBaseUrl.Length > 0 ? conv.MediaBaseUrl : s.MediaBaseUrl,
                Pending = GuestInboxLogic.ReconcilePending(s.Pending, conv.Messages, _now(),
                    TicketEditHoldMs),
            });
        }
        catch (Exception e) when (Alive(e))
        {
            // A failure for a conversation the user has already left is dropped rather than shown.
            if (State.ActiveId != cid) return;
            var code = Code(e);
            Update(s => s with
            {
                ConversationLoading = false,
                Notice = code is "Not found" or "http_404" ? "conversation_not_found" : code,
            });
        }
    }

    // ─────────────────────────────── отправка ───────────────────────────────

    /// <summary>
    /// Оптимистичная реплика: остаётся в очереди, пока не появится в истории диалога; при отказе
    /// снимается с уведомлением.
    /// </summary>
    public async Task SendAsync(string text, bool asNote)
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        // Text is trimmed first; an empty result or one over 4000 characters is dropped without
        // any notice.
        var t = text.Trim();
        if (loc is null || cid is not { Length: > 0 } || t.Length is 0 or > 4000) return;

        // The id marks the queued copy until the server's copy replaces it.
        var pending = new PendingMessage(Guid.NewGuid().ToString(), t, _now(),
            asNote ? GuestMessageType.Note : GuestMessageType.Outgoing);
        // Queued before the request so the message appears at once; it leaves the queue on failure
        // here, or when ReconcilePending no longer keeps it.
        Update(s => s with { Pending = [.. s.Pending, pending] });
        try
        {
            // Notes pass the operator's email to the API; replies do not.
            if (asNote) await _api.NoteAsync(loc.Domain, loc.Id, cid, t, State.MyEmail, _life.Token);
            else await _api.ReplyAsync(loc.Domain, loc.Id, cid, t, ct: _life.Token);
            // Success leaves the pending copy in place; Settle refreshes until the server history
            // contains it.
            Settle();
        }
        catch (Exception e) when (Alive(e))
        {
            Update(s => s with
            {
                Pending = [.. s.Pending.Where(p => p != pending)],
                Notice = Code(e),
            });
        }
    }

    /// <summary>Файл загружается, затем уходит ответом с вложением.</summary>
    public async Task SendAttachmentAsync(byte[] bytes, string mime, string name,
                                          int width = 0, int height = 0)
    {
        var loc = State.Location;
        var cid = State.ActiveId;
        // Unlike SendAsync, no pending copy is queued; the Uploading flag is the only feedback.
        if (loc is null || cid is not { Length: > 0 }) return;
        // MIME type and size are checked locally before anything is encoded or sent.
        if (!GuestChatLimits.MediaMime.Contains(mime)) { Update(s => s with { Notice = "unsupported_mime" }); return; }
        if (bytes.Length > GuestChatLimits.MediaMaxBytes)
        { Update(s => s with { Notice = "file_too_large" }); return; }

        Update(s => s with { Uploading = true });
        try
        {
            // The upload returns a key, and the reply then references it with empty text; if the
            // reply fails after a successful upload, the catch only reports the error.
            var key = await _api.UploadAsync(loc.Domain, loc.Id, cid, name, mime,
                Convert.ToBase64String(bytes), _life.Token);
            await _api.ReplyAsync(loc.Domain, loc.Id, cid, "", new GuestAttachment
            {
                Key = key, Kind = mime.StartsWith("image/", StringComparison.Ordinal) ? "image" : "file",
                Name = name, Mime = mime, Size = bytes.Length, W = width, H = height,
            }, _life.Token);
            Update(s => s with { Uploading = false });
            Settle();
        }
        catch (Exception e) when (Alive(e))
        {
            Update(s => s with { Uploading = false, Notice = Code(e) });
        }
    }

    // ─────────────────────────────── действия ───────────────────────────────

    public Task TakeMineAsync() => AssignAsync(State.MyEmailLc);

    /// <summary>
    /// An empty email clears the assignee.
    /// </summary>
    public Task UnassignAsync() => AssignAsync("");

    /// <summary>
    /// Each action supplies the same change for the list entry and for the open conversation so the
    /// two stay in step.
    /// </summary>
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
        // The end time is computed once, so the optimistic patch and the request carry the same
        // value.
        var until = GuestInboxLogic.SnoozeUntilIso(preset, _now(), _zone());
        return ActionAsync(
            e => e with { SnoozedUntil = until },
            c => c with { SnoozedUntil = until },
            (loc, cid, _) => _api.SnoozeAsync(loc.Domain, cid, until, _life.Token));
    }

    /// <summary>
    /// Unsnooze sends the same request with an empty time.
    /// </summary>
    public Task UnsnoozeAsync() => ActionAsync(
        e => e with { SnoozedUntil = "" },
        c => c with { SnoozedUntil = "" },
        (loc, cid, _) => _api.SnoozeAsync(loc.Domain, cid, "", _life.Token));

    /// <summary>
    /// Сохраняет поля тикета. Список и открытый диалог меняются сразу, правка держится поверх
    /// снимков сервера, пока тот её не догонит; при отказе состояние откатывается.
    /// </summary>
    public async Task<GuestTicketError?> UpdateTicketAsync(GuestTicketDraft draft)
    {
        // Snapshot used for rollback if the save fails.
        var before = State;
        if (before.Location is not { } loc || before.ActiveId is not { Length: > 0 } cid)
            return null;
        var cats = before.TicketCategories;
        var ticket = before.ActiveIsTicket;
        // A validation error is stored and returned without any request being made.
        if (GuestTicketLogic.Validate(draft, cats, ticket) is { } bad)
        {
            Update(s => s with { TicketError = bad });
            return bad;
        }
        var payload = GuestTicketLogic.Payload(draft, cats);
        // Only a conversation that is already a ticket gets a held edit, expiring 30 s from now;
        // otherwise any earlier held edit is dropped.
        lock (_gate)
            _ticketEdit = ticket
                ? new TicketEdit(cid, payload, _now() + TicketEditHoldMs)
                : null;
        // The payload is applied at once to the list entry and open conversation, but only where
        // they match cid and already carry a ticket.
        Update(s => s with
        {
            TicketSaving = true,
            TicketError = null,
            Entries = [.. s.Entries.Select(e => e.ConversationId == cid && e.Ticket is { } t
                ? e with { Ticket = GuestTicketLogic.Apply(t, payload) }
                : e)],
            Conversation = s.Conversation is { } c && c.Ticket is { } ct && c.ConversationId == cid
                ? c with { Ticket = GuestTicketLogic.Apply(ct, payload) }
                : s.Conversation,
        });
        try
        {
            await _api.UpdateTicketAsync(loc.Domain, cid, payload, _life.Token);
            Update(s => s with { TicketSaving = false });
            // The held edit survives success; it ends when the server snapshot matches it or its
            // 30 s run out.
            Settle();
            return null;
        }
        catch (Exception e) when (Alive(e))
        {
            // API errors keep their code and field so the form can point at the field; any other
            // failure becomes send_failed with no field.
            var err = e is GuestChatApiException a
                ? new GuestTicketError(a.Code, a.Field)
                : new GuestTicketError("send_failed", "");
            // The held edit is cleared before rollback so later refreshes show server data.
            lock (_gate) _ticketEdit = null;
            Update(s => s with
            {
                TicketSaving = false,
                Entries = before.Entries, Conversation = before.Conversation,
                TicketError = err,
            });
            return err;
        }
    }

    /// <summary>
    /// Действует до отказа, до совпадения со снимком сервера или до истечения срока удержания.
    /// </summary>
    private GuestInboxController.TicketEdit? LiveTicketEdit()
    {
        lock (_gate)
        {
            // Expiry is checked on read, so an expired edit vanishes the first time it is
            // requested after UntilMs.
            if (_ticketEdit is { } e && _now() > e.UntilMs) _ticketEdit = null;
            return _ticketEdit;
        }
    }

    /// <summary>
    /// Накладывает локальную правку тикета на снимок сервера, пока тот её не догнал.
    /// </summary>
    private IReadOnlyList<GuestInboxEntry> HoldTicketEdit(List<GuestInboxEntry> entries)
    {
        var edit = LiveTicketEdit();
        if (edit is null) return entries;
        // Only the matching entry with a ticket gets the payload; this list path never clears the
        // held edit, only the conversation path does.
        return entries.Select(e => e.ConversationId == edit.ConversationId && e.Ticket is { } t
            ? e with { Ticket = GuestTicketLogic.Apply(t, edit.Payload) }
            : e).ToList();
    }

    private GuestConversation HoldTicketEdit(GuestConversation conv)
    {
        var edit = LiveTicketEdit();
        if (edit is null || conv.ConversationId != edit.ConversationId
            || conv.Ticket is not { } t) return conv;
        // SameEdit compares the server ticket with that ticket after the edit is applied; equal
        // means the server already holds the edit.
        var held = GuestTicketLogic.Apply(t, edit.Payload);
        // Совпало — кэш догнал, снимок свыше не нужен и угаснет сам.
        if (GuestTicketLogic.SameEdit(t, held))
        {
            // Cleared only if it is still the same edit, so a newer save made meanwhile keeps its
            // hold.
            lock (_gate) if (ReferenceEquals(_ticketEdit, edit)) _ticketEdit = null;
            return conv;
        }
        return conv with { Ticket = held };
    }

    /// <summary>
    /// Оптимистичное действие: состояние меняется сразу, при отказе сервера откатывается к прежнему.
    /// </summary>
    private async Task ActionAsync(
        Func<GuestInboxEntry, GuestInboxEntry> patch,
        Func<GuestConversation, GuestConversation> patchConv,
        Func<GuestChatLocation, string, string, Task> call)
    {
        // Snapshot used for rollback.
        var before = State;
        if (before.Location is not { } loc || before.ActiveId is not { Length: > 0 } cid) return;
        Update(s => s with
        {
            Busy = true,
            Entries = [.. s.Entries.Select(e => e.ConversationId == cid ? patch(e) : e)],
            Conversation = s.Conversation is { } c ? patchConv(c) : null,
        });
        try
        {
            // The third argument is the operator's email from the snapshot; the snooze calls
            // ignore it.
            await call(loc, cid, before.MyEmail);
            Update(s => s with { Busy = false });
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
        }
    }

    // ──────────────────────────────── сигнал ────────────────────────────────

    private void Settle()
    {
        // Runs in the background so the calling action returns without waiting for the delays.
        Spawn(async () =>
        {
            // For a reply sent at t = 0: refresh at about 1.5 s, then 3 s after that refresh ends,
            // a second one only if something is still pending.
            await _delay(SettleFirst, _life.Token);
            await RefreshAsync(silent: true);
            await _delay(SettleSecond, _life.Token);
            // Пока оптимистичная реплика не появилась в истории, список запрашивается ещё раз.
            if (State.Pending.Count > 0) await RefreshAsync(silent: true);
        });
    }

    /// <summary>
    /// Запуск из пуша: диалога может не оказаться на витрине активной локали — тогда локаль
    /// переключается на ту, где он лежит, и только потом открывается.
    /// </summary>
    public async Task OpenFromPushAsync(string conversationId)
    {
        // An empty id cannot match any conversation, so nothing is fetched.
        if (conversationId.Length == 0) return;
        var st = State;
        // Already in the loaded list: adjust the view and open it directly without fetching.
        if (st.Entries.FirstOrDefault(e => e.ConversationId == conversationId) is { } known)
        {
            Update(s => s with { View = ViewAfterPush(s.View, known) });
            await OpenAsync(conversationId);
            return;
        }
        // Активную локаль проверяем первой, остальные — после неё.
        foreach (var loc in st.Locations.OrderBy(l => l.Id == st.LocationId ? 0 : 1))
        {
            GuestInboxResponse inbox;
            // A location whose inbox fails to load is skipped and the search goes on.
            try { inbox = await _api.InboxAsync(loc.Id, loc.Domain, _life.Token); }
            catch (Exception e) when (Alive(e)) { continue; }
            if (!inbox.Conversations.ContainsKey(conversationId)) continue;
            Update(s => s with
            {
                LocationId = loc.Id, Loaded = true,
                Entries = [.. inbox.Conversations.Values],
                MediaBaseUrl = inbox.MediaBaseUrl.Length > 0 ? inbox.MediaBaseUrl : s.MediaBaseUrl,
                View = ViewAfterPush(s.View, inbox.Conversations[conversationId]),
            });
            // Settings load only when the location changed, in the background while the
            // conversation opens.
            if (loc.Id != st.LocationId) Spawn(() => LoadSettingsAsync(loc));
            await OpenAsync(conversationId);
            return;
        }
        // Reached when no location lists the conversation or every fetch failed.
        Update(s => s with { Notice = "conversation_not_found" });
    }

    /// <summary>Тикет открывает вкладку тикетов; из вкладок, где диалога не видно, ведём в открытые.</summary>
    internal static GuestInboxView ViewAfterPush(GuestInboxView current, GuestInboxEntry entry) =>
        entry.Ticket is not null
            ? GuestInboxView.Tickets
            : current is GuestInboxView.Resolved ? GuestInboxView.Open : current;

    // ───────────────────────────── присутствие ─────────────────────────────

    /// <summary>
    /// Свой статус: выбор отображается сразу, при отказе возвращается прежний с уведомлением.
    /// </summary>
    public async Task SetMyStatusAsync(bool online)
    {
        // target is what the UI shows at once; SelfOverride(online) is what is sent to the server.
        var target = GuestInboxLogic.SelfOverrideToUse(online);
        string prev;
        lock (_gate)
        {
            // Previous status read under the lock for rollback.
            prev = _state.MyStatus;
        }
        Update(s => s with { MyStatus = target });
        try
        {
            await _api.SetOperatorStatusAsync(
                State.MyEmailLc, GuestInboxLogic.SelfOverride(online), _life.Token);
            // After success the full status list is reloaded so the shown status comes from the
            // server.
            await LoadOperatorStatusesAsync();
        }
        catch (Exception e) when (Alive(e))
        {
            Update(s => s with { MyStatus = prev, Notice = Code(e) });
        }
    }

    public void OnForeground()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Already foregrounded: a second call starts no second loop and no extra refresh.
            if (_heartbeat is { IsCancellationRequested: false }) return;
            // Linked to _life so disposal also ends the heartbeat.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _heartbeat = cts;
        }
        // The loop is not tracked by Spawn; it ends only through cancellation of cts.
        _ = HeartbeatLoopAsync(cts.Token);
        // Catches up on anything missed while in the background.
        Spawn(() => RefreshAsync(silent: true));
    }

    public void OnBackground()
    {
        CancellationTokenSource? beat;
        lock (_gate)
        {
            beat = _heartbeat;
            _heartbeat = null;
        }
        // Cancelling ends the heartbeat at its next await and makes InForeground false, which
        // pauses poll refreshes.
        beat?.Cancel();
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Read each round so an identity change through StartAsync applies; with no email
                // the round only waits.
                var me = State.MyEmailLc;
                if (me.Length > 0)
                {
                    try
                    {
                        // Sent with a null override; the returned Chosen replaces MyStatus only
                        // when it is non-empty.
                        var row = await _api.SetOperatorStatusAsync(me, null, ct);
                        Update(s => s with { MyStatus = row.Chosen.Length > 0 ? row.Chosen : s.MyStatus });
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _log.Debug("guest-inbox", "heartbeat: " + e.GetType().Name);
                    }
                }
                // Interval read fresh each round, so a new value from LoadOperatorStatusesAsync
                // applies from the next wait.
                await _delay(TimeSpan.FromMilliseconds(Interlocked.Read(ref _heartbeatMs)), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task LoadOperatorStatusesAsync()
    {
        try
        {
            var list = await _api.OperatorStatusesAsync(_life.Token);
            // Server seconds are clamped to 30..300 and stored as ms: HeartbeatSec 10 gives 30
            // 000, 600 gives 300 000.
            Interlocked.Exchange(ref _heartbeatMs, Math.Clamp(list.HeartbeatSec, 30, 300) * 1000L);
            Update(s =>
            {
                // Own row matched on MyEmailLc; if absent, MyStatus keeps its value.
                var me = list.Operators.FirstOrDefault(o => o.Email == s.MyEmailLc);
                return s with { Operators = list.Operators, MyStatus = me?.Chosen ?? s.MyStatus };
            });
        }
        catch (Exception e) when (Alive(e))
        {
            // Failures are only logged; state and the heartbeat interval stay as they were.
            _log.Debug("guest-inbox", "operator-status: " + e.GetType().Name);
        }
    }

    // ───────────────────────── подгрузка настроек ─────────────────────────

    private async Task LoadLocationAsync()
    {
        if (State.Location is not { } loc) return;
        // List refresh and settings load run concurrently for the same location.
        await Task.WhenAll(RefreshAsync(), LoadSettingsAsync(loc));
    }

    private async Task LoadSettingsAsync(GuestChatLocation loc)
    {
        try
        {
            var s = await _api.SettingsAsync(loc.Id, _life.Token);
            // Discarded if the location changed while loading.
            if (State.LocationId != loc.Id) return;
            Update(st => st with
            {
                ChatEnabled = s?.Enabled ?? false,
                Canned = s?.CannedResponses ?? [],
                Labels = s?.Labels ?? [],
                RoutingOperators = s?.Routing.Operators ?? [],
                Support = s?.Support,
            });
        }
        catch (Exception e) when (Alive(e))
        {
            _log.Debug("guest-inbox", "settings: " + e.GetType().Name);
        }
    }

    // ──────────────────────────────── внутреннее ────────────────────────────────

    private void OnSocketState(WsState st) => Update(s => s with { Connected = st == WsState.Connected });

    private void OnSignal(GuestChatSignal sig)
    {
        // Signals for another location are ignored; an empty location id counts as the current
        // one.
        if (sig.LocationId.Length > 0 && sig.LocationId != State.LocationId) return;
        CancellationTokenSource cts;
        // Cancelling the previous source makes its pending wait throw, so that refresh never runs;
        // only the last signal's refresh survives.
        lock (_gate) { _debounce?.Cancel(); cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token); _debounce = cts; }
        Spawn(async () =>
        {
            // A cancelled wait ends this task with OperationCanceledException, which Spawn's
            // continuation does not log.
            await _delay(SignalDebounce, cts.Token);
            await RefreshAsync(silent: true);
        });
    }

    private void StartPolling()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Any existing loop is cancelled first so this method leaves at most one poll loop
            // running.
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
                // The interval is chosen each round from the connection state, so a drop switches
                // to 30 s at the next wait.
                await _delay(State.Connected ? PollConnected : PollOffline, ct);
                // While backgrounded, poll ticks only wait and make no request.
                if (InForeground) await RefreshAsync(silent: true);
            }
        }
        catch (OperationCanceledException) { }
    }

    // Память не растёт на длинной сессии, а IdleAsync может дождаться всего запущенного.
    private void Spawn(Func<Task> work)
    {
        Task job;
        // A synchronous throw from work becomes a faulted task so it is logged like an
        // asynchronous failure.
        try { job = work(); }
        catch (Exception e) { job = Task.FromException(e); }
        // The continuation observes the exception so it is logged rather than left unobserved;
        // cancellations are not logged.
        var resting = job.ContinueWith(
            t =>
            {
                var e = t.Exception?.GetBaseException();
                if (e is not null and not OperationCanceledException)
                    _log.Debug("guest-inbox", "фон: " + e.GetType().Name);
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Completed tasks are pruned on each add, so the list holds only work that is running or
        // just finished.
        lock (_background) { _background.RemoveAll(t => t.IsCompleted); _background.Add(resting); }
    }

    /// <summary>Ждёт, пока не останется ни одной незавершённой фоновой задачи.</summary>
    internal async Task IdleAsync()
    {
        while (true)
        {
            Task[] tasks;
            // Loops because awaited work may spawn more, as Settle and OnSignal do; it returns
            // only when a snapshot finds nothing running.
            lock (_background) tasks = [.. _background.Where(t => !t.IsCompleted)];
            if (tasks.Length == 0) return;
            await Task.WhenAll(tasks);
        }
    }

    /// <summary>
    /// False only for a cancellation after disposal began, so the catch filters let such exceptions
    /// propagate.
    /// </summary>
    private bool Alive(Exception e) => e is not OperationCanceledException || !_life.IsCancellationRequested;

    /// <summary>Локальная правка тикета, которая держится поверх снимков сервера до <c>UntilMs</c>.</summary>
    private sealed record TicketEdit(string ConversationId, GuestTicketPayload Payload, long UntilMs);

    /// <summary>
    /// API errors keep their code; anything else becomes send_failed.
    /// </summary>
    private static string Code(Exception e) => e is GuestChatApiException a ? a.Code : "send_failed";
}
