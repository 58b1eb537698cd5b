using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.UiPersonalization;

namespace Garvora.Voice;

/// <summary>Хвост разговора, улетающий в облако с каждым шагом.</summary>
public sealed record ConversationTurn(string Role, string Text);

/// <summary>
/// Голосовой разговор с помощником: <see cref="IVoiceSpeechEngine"/> улавливает фразу, облако
/// рассуждает и возвращает команду, а <see cref="IVoiceActionHandler"/> её показывает и исполняет.
/// В сеансе нет UI, поэтому петлю диалога можно гонять фейками.
/// </summary>
public sealed class VoiceSession
{
    private readonly IVoiceContextProvider _ctx;
    private readonly IVoiceActionHandler _handler;
    private readonly IVoiceRepository _repo;
    private readonly IVoiceSpeechEngine _speech;
    private readonly IVoiceSpeaker _speaker;
    private readonly IVoiceFeedback _feedback;
    private readonly IVoiceAudioFocus _focus;
    private readonly IVoiceMicAuthorizer _mic;
    private readonly Func<VoiceTexts> _texts;
    private readonly ICoreLog _log;
    private readonly Listener _listener;

    /// <summary>Объявление, которое сейчас произносится вне диалога; <see langword="null"/> — нет.</summary>
    private string? _currentAnnouncement;
    /// <summary>Номер запуска озвучки объявления; отличает текущее озвучивание от более раннего с тем же текстом.</summary>
    private int _announceSeq;
    /// <summary>
    /// Turn counter. Every entry point that starts or abandons work increments it, and async
    /// replies compare the value they captured, so results from a superseded turn are dropped.
    /// </summary>
    private int _turn;

    private readonly List<ConversationTurn> _history = [];
    private readonly LinkedList<string> _announceQueue = new();
    /// <summary>
    /// Cap on pending announcements; past it the oldest are thrown away.
    /// </summary>
    private const int MaxQueuedAnnouncements = 8;
    private float _announcementVolume = 1f;

    public VoiceSession(IVoiceContextProvider context, IVoiceActionHandler handler, IVoiceRepository repository,
        IVoiceSpeechEngine speech, IVoiceSpeaker speaker, IVoiceFeedback? feedback = null,
        IVoiceAudioFocus? focus = null, IVoiceMicAuthorizer? mic = null, Func<VoiceTexts>? texts = null, ICoreLog? log = null)
    {
        _ctx = context;
        _handler = handler;
        _repo = repository;
        _speech = speech;
        _speaker = speaker;
        _feedback = feedback ?? NoOpVoiceFeedback.Instance;
        _focus = focus ?? NoOpVoiceAudioFocus.Instance;
        _mic = mic ?? AlwaysAuthorizedMic.Instance;
        _texts = texts ?? (() => VoiceTexts.En);
        _log = log ?? NullCoreLog.Instance;
        _listener = new Listener(this);
        State = new VoiceUiState { SpeakerEnabled = speaker.IsEnabled };
    }

    public VoiceUiState State { get; private set; }

    public event Action<VoiceUiState>? StateChanged;

    /// <summary>Доступен ли движок распознавания; без него скрыт микрофон и остаётся только ввод с клавиатуры.</summary>
    public bool IsRecognitionAvailable =>
        _speech.IsRecognitionAvailable();

    /// <summary>Последняя сказанная вне диалога фраза — хранится для повтора.</summary>
    public string? LastAnnouncement { get; private set; }

    /// <summary>
    /// Включено ли исполнение ответов с полями; доступно только репозиторию,
    /// реализующему <see cref="IVoiceInputReplies"/>.
    /// </summary>
    public bool InputFormsEnabled
    {
        // Forms count as on when the repository's InputForms is 1 or more; null means off.
        get => _repo is IVoiceInputReplies { InputForms: >= 1 };
        set
        {
            if (_repo is not IVoiceInputReplies r) return;
            r.InputForms = value ? 1 : null;
            if (!value && State.InputForm is not null)
                Update(s => s with { InputForm = null });
        }
    }

    /// <summary>Длина хвоста разговора.</summary>
    internal int HistoryCount => _history.Count;

    /// <summary>
    /// Старт прослушки по жесту (push-to-talk): во время прослушки или обработки жест
    /// игнорируется, иначе озвучка замолкает и помощник слушает заново.
    /// </summary>
    public async Task StartListeningAsync(bool preferCloud = false)
    {
        // Permission is checked before the phase guard, so a denied microphone is reported even
        // while busy.
        if (!await _mic.HasMicPermissionAsync())
        {
            Update(s => s with { NeedMicPermission = true, Message = _texts().NeedMicPermission, IsError = true });
            return;
        }

        if (State.Phase is VoicePhase.Listening or VoicePhase.Processing)
            return;
        // Incremented before anything is stopped, so a cloud reply still in flight for the
        // previous turn is discarded.
        _turn++;
        // Must run before _speaker.Stop. Stopping completes the announcement being spoken, and the
        // drain loop must then find it already back in the queue rather than mark it done.
        InterruptAnnouncement();
        _speaker.Stop();
        _focus.Request();
        _feedback.Listening();
        // A fresh state drops any pending command, message and input form from the last turn.
        SetState(new VoiceUiState { Phase = VoicePhase.Listening, SpeakerEnabled = _speaker.IsEnabled });
        await _speech.StartAsync(_ctx.Locale(), preferCloud, _listener);
    }

    /// <summary>Конец речи по кнопке: финал придёт через колбэк прослушки и запустит обработку.</summary>
    public Task StopListeningAsync()
    {
        return State.Phase == VoicePhase.Listening ? _speech.StopAsync() : Task.CompletedTask;
    }

    /// <summary>Одна кнопка переключает слушание.</summary>
    public Task TogglePushToTalkAsync()
    {
        if (State.Phase == VoicePhase.Listening)
            return StopListeningAsync();
        return StartListeningAsync();
    }

    /// <summary>Прерывает всё, что помощник делает прямо сейчас, возвращаясь в покой.</summary>
    public async Task CancelAsync()
    {
        _turn++;
        InterruptAnnouncement();
        await _speech.CancelAsync();
        _speaker.Stop();
        _focus.Abandon();
        SetState(new VoiceUiState { SpeakerEnabled = _speaker.IsEnabled });
        // Runs after returning to idle, so queued announcements, including an interrupted one,
        // play now.
        await DrainAnnouncementsAsync();
    }

    /// <summary>Текст вместо диктовки; идёт через ту же петлю разговора.</summary>
    public async Task SubmitTextAsync(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return;
        var turn = ++_turn;
        InterruptAnnouncement();
        // Recognition is cancelled so a late transcript cannot start a second turn alongside this
        // one.
        await _speech.CancelAsync();
        _speaker.Stop();
        Update(s => s with
        {
            Phase = VoicePhase.Processing, Partial = t,
            Command = null, Message = null, IsError = false,
            InputForm = null
        });
        // The history snapshot leaves out this text; it is added only after the cloud answers.
        await ProcessAsync(turn, () => _repo.SendTextAsync(t, _ctx, _history.ToArray()), t);
    }

    /// <summary>
    /// Ответ, набранный в полях формы, вместо голоса (<see cref="IVoiceInputReplies"/>). Три
    /// исхода: форму приняли, поля отклонили (форма приходит заново), облако не ответило.
    /// </summary>
    public async Task<InputSubmitResult> SubmitInputReplyAsync(InputReply reply)
    {
        // Only a reply to the form now shown is sent. A stale request id, or a repository without
        // form support, gives Ignored.
        if (State.InputForm is not { } f || f.RequestId != reply.RequestId || _repo is not IVoiceInputReplies r)
            return new(InputSubmitKind.Ignored, null);
        var turn = ++_turn;
        InterruptAnnouncement();
        _speaker.Stop();
        Update(s => s with { Phase = VoicePhase.Processing, Command = null, Message = null, IsError = false, Partial = "" });
        VoiceCommand cmd;
        // Cancellation is not caught here and reaches the caller.
        try { cmd = await r.SendInputReplyAsync(reply, _ctx, _history.ToArray()); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("voice", "ответ формы не отправлен", ex);
            // A newer turn has taken over, so nothing is reported.
            if (turn != _turn) return new(InputSubmitKind.Ignored, null);
            _feedback.Error();
            Update(s => s with { Phase = VoicePhase.Idle, Command = null, Rms = 0, Partial = "" });
            return new(InputSubmitKind.NetworkFailed, null);
        }
        if (turn != _turn) return new(InputSubmitKind.Ignored, null);
        var again = FormOf(cmd); // отказ вернёт ту же форму заново
        Update(s => s with { InputForm = again });
        await RouteAsync(_handler.Present(cmd));
        // The same request id coming back means the fields were refused; a different form or none
        // counts as accepted.
        return again is not null && again.RequestId == reply.RequestId
            ? new(InputSubmitKind.Rejected, again)
            : new(InputSubmitKind.Accepted);
    }

    /// <summary>Отказ от формы: то же, что отмена.</summary>
    public Task CancelInputFormAsync() => CancelAsync();

    /// <summary>
    /// Открывает страницу приложения по ссылке <c>app://page/…</c> той же командой, что
    /// пришла бы из реплики.
    /// </summary>
    public Task OpenManualAsync(string target)
    {
        if (!target.StartsWith("app://page/", StringComparison.Ordinal) || target.Length == "app://page/".Length)
            return Task.CompletedTask;
        _turn++; // решение принято на экране: посылку, шедшую с ним в облако, берём обратно
        Update(s => s with { InputForm = null });
        return ExecuteAsync(new VoiceCommand { Action = "open_page", Page = target["app://page/".Length..] });
    }

    private InputForm? FormOf(VoiceCommand cmd) =>
        InputFormsEnabled && cmd.InputRequest is { } r
            ? InputForms.Parse(Plain(r), Plain(cmd.InputIssues), Plain(cmd.InputKeep))
            : null;

    /// <summary>
    /// Missing values and JSON null become null; any other value is parsed again from its raw text.
    /// </summary>
    private static object? Plain(JsonElement? e) =>
        e is not { } v || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : PrefJson.From(JsonNode.Parse(v.GetRawText()));

    /// <summary>Выполняет ожидающую команду после подтверждения.</summary>
    public Task ConfirmAsync()
    {
        // Without a pending command this does nothing.
        return State.Command is { } c ? ExecuteAsync(c) : Task.CompletedTask;
    }

    /// <summary>Конфликт «нашлось несколько подходящих» -> помощник спрашивает, какое именно, и пользователь выбирает из списка.</summary>
    public Task PickCandidateAsync(string itemId)
    {
        var c = State.Command;
        var chosen = c?.Candidates?.FirstOrDefault(x => x.ItemId == itemId);
        if (c is null || chosen is null) return Task.CompletedTask;
        // The picked command is routed again, so it can still need confirmation or another pick.
        // The category falls back to the command's own.
        return RouteAsync(c with { ItemId = chosen.ItemId, ItemName = chosen.ItemName, CategoryName = chosen.CategoryName ?? c.CategoryName, Candidates = null });
    }

    /// <summary>
    /// Выбор зоны: помощник спрашивает, куда именно, и пользователь выбирает из выданного
    /// сервером списка.
    /// </summary>
    public Task PickLocationAsync(string locationId)
    {
        var c = State.Command;
        var chosen = c?.LocationCandidates?.FirstOrDefault(x => x.LocationId == locationId);
        if (c is null || chosen is null) return Task.CompletedTask;
        return RouteAsync(c with { LocationId = chosen.LocationId, LocationName = chosen.LocationName, LocationCandidates = null });
    }

    /// <summary>Включает или выключает голосовые ответы.</summary>
    public void SetSpeakerEnabled(bool enabled)
    {
        _speaker.SetEnabled(enabled);
        Update(s => s with { SpeakerEnabled = enabled });
    }

    /// <summary>Просьба выдать микрофон уже показана пользователю; флаг сбрасывается, чтобы не навязывать её повторно.</summary>
    public void ClearMicPermissionFlag()
    {
        Update(s => s with { NeedMicPermission = false });
    }

    /// <summary>Убирает сообщение об ошибке или отказе в доступе, когда помощник в покое.</summary>
    public void Dismiss()
    {
        if (State.Phase == VoicePhase.Idle)
            Update(s => s with { Message = null, IsError = false, NeedMicPermission = false });
    }

    /// <summary>Громкость объявлений 0..1.</summary>
    public void SetAnnouncementVolume(float v)
    {
        _announcementVolume = Math.Clamp(v, 0f, 1f);
    }

    /// <summary>
    /// Объявление вне диалога: ставится в очередь и произносится, только когда помощник в покое.
    /// </summary>
    public Task AnnounceAsync(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return Task.CompletedTask;
        // Recorded before the cap below, so it stays repeatable even if it is dropped from the
        // queue.
        LastAnnouncement = t;
        _announceQueue.AddLast(t);
        // For example, a ninth pending announcement pushes out the oldest one.
        while (_announceQueue.Count > MaxQueuedAnnouncements)
            _announceQueue.RemoveFirst(); // при залипшей озвучке не копим бесконечно
        // Speaks at once only when idle and nothing else is playing; otherwise it waits for the
        // next return to idle.
        return DrainAnnouncementsAsync();
    }

    /// <summary>Повторить последнее объявление.</summary>
    public Task RepeatLastAsync()
    {
        return LastAnnouncement is { } t ? AnnounceAsync(t) : Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Invalidates any pending reply so it cannot change state after disposal.
        _turn++;
        await _speech.CancelAsync();
        _speaker.Shutdown();
        _focus.Abandon();
    }

    private async Task ProcessAsync(int turn, Func<Task<VoiceCommand>> call, string userText)
    {
        VoiceCommand cmd;
        try
        {
            cmd = await call();
        }
        catch (VoiceException ex)
        {
            _log.Warn("voice", ex.Code);
            // Errors are shown only if the turn is still current. "not_signed_in" gets the generic
            // text and every other code gets the network one.
            if (turn == _turn) await FailAsync(ex.Code == "not_signed_in" ? _texts().ErrorGeneric : _texts().ErrorNetwork);
            return;
        }
        catch (Exception ex)
        {
            _log.Warn("voice", "вызов помощника не удался", ex);
            if (turn == _turn) await FailAsync(_texts().ErrorNetwork);
            return;
        }

        if (turn != _turn) return;
        // The user's text enters history only after a successful reply; audio turns are recorded
        // as "[voice]".
        PushTurn("user", userText);
        InputForm? form = FormOf(cmd);
        // A null form leaves the current one in place.
        if (form is not null) Update(s => s with { InputForm = form });
        await RouteAsync(_handler.Present(cmd));
    }

    /// <summary>Запомнить реплику, чтобы следующий вызов помнил разговор: хранится не больше десяти
    /// реплик, каждая обрезана до 300 символов.</summary>
    private void PushTurn(string role, string text)
    {
        // For example, the eleventh turn evicts the oldest, and a 500-character reply is stored as
        // its first 300.
        _history.Add(new(role, text.Length > 300 ? text[..300] : text));
        while (_history.Count > 10) _history.RemoveAt(0);
    }

    private async Task RouteAsync(VoiceCommand cmd)
    {
        if (VoiceCommand.InfoActions.Contains(cmd.Action))
        {
            // Fallback order is answer, then error, then confirmation, then the generic text.
            var say = (cmd.Answer ?? cmd.Error ?? cmd.Confirmation ?? _texts().ErrorGeneric).Trim();
            PushTurn("assistant", say);
            // Every info action except "explain" is shown with the error flag.
            await SpeakThenIdleAsync(say, cmd.Action != "explain");
        }
        else if (cmd.NeedsCandidatePick || cmd.NeedsLocationPick)
        {
            // Несколько подошедших товаров или зон: выбор делает пользователь на экране.
            EnterConfirming(cmd);
        }
        else if (cmd.Action == "app_intent")
        {
            // действие, которое признано разрушительным моделью или списком: спросить
            if (cmd.Confirm == true || (cmd.Intent is { } si && VoiceCommand.DestructiveIntents.Contains(si)))
                EnterConfirming(cmd);
            else
                await ExecuteAsync(cmd);
        }
        else if (cmd.IsNonDestructive)
        {
            await ExecuteAsync(cmd);
        }
        else
        {
            // Anything not known to be non-destructive asks first by default.
            EnterConfirming(cmd);
        }
    }

    /// <summary>Вход в подтверждение: фраза показывается и произносится, не дожидаясь конца озвучки.</summary>
    private void EnterConfirming(VoiceCommand cmd)
    {
        // With no confirmation text the command still waits for confirmation, but nothing is
        // spoken or added to history.
        var msg = cmd.Confirmation?.Trim() ?? "";
        Update(s => s with { Phase = VoicePhase.Confirming, Command = cmd, Message = msg, IsError = false, Partial = "" });
        if (msg.Length > 0)
        {
            PushTurn("assistant", msg);
            // Not awaited, so the user can confirm or pick while the prompt is still being spoken.
            _ = _speaker.SpeakAsync(msg, _ctx.Locale());
        }
    }

    /// <summary>Само исполнение: разбор по <c>action</c> — в обработчике, говорение результата — здесь.</summary>
    private async Task ExecuteAsync(VoiceCommand cmd)
    {
        // Command is cleared before the first await, so a repeated ConfirmAsync finds nothing and
        // cannot run the command twice.
        Update(s => s with { Phase = VoicePhase.Processing, Command = null });
        VoiceOutcome outcome;
        // Any handler exception becomes a Failed outcome with the generic text.
        try { outcome = await _handler.HandleAsync(cmd); }
        catch (Exception ex)
        {
            _log.Warn("voice", $"действие {cmd.Action} не выполнено", ex);
            outcome = new VoiceOutcome.Failed(_texts().ErrorGeneric);
        }

        switch (outcome)
        {
            case VoiceOutcome.Ok ok:
                _feedback.Done();
                await SpeakThenIdleAsync(string.IsNullOrWhiteSpace(ok.Message) ? _texts().Done : ok.Message, false);
                break;
            case VoiceOutcome.Navigated nav:
                _feedback.Done();
                {
                    // The handler's message wins over the confirmation text; if both are blank the
                    // session goes idle silently.
                    var cm = nav.Message ?? cmd.Confirmation;
                    if (!string.IsNullOrWhiteSpace(cm)) await SpeakThenIdleAsync(cm, false);
                    else await ToIdleAsync();
                }
                break;
            case VoiceOutcome.Failed f:
                _feedback.Error();
                await SpeakThenIdleAsync(string.IsNullOrWhiteSpace(f.Message) ? _texts().ErrorGeneric : f.Message, true);
                break;
            case VoiceOutcome.Clarify q:
                // The handler's question goes on screen with its choices, as a pick the cloud asked for would.
                EnterConfirming(cmd with { Confirmation = q.Message, Candidates = q.Candidates, LocationCandidates = q.Locations });
                break;
            // Covers outcome types not handled above.
            default:
                _feedback.Error();
                await SpeakThenIdleAsync(_texts().NotSupportedHere, true);
                break;
        }
    }

    private async Task SpeakThenIdleAsync(string message, bool isError)
    {
        Update(s => s with { Phase = VoicePhase.Speaking, Command = null, Message = message, IsError = isError, Partial = "" });
        await _speaker.SpeakAsync(message, _ctx.Locale());
        if (State.Phase == VoicePhase.Speaking) // не перехватили во время ответа
            await ToIdleAsync(message, isError);
    }

    private async Task ToIdleAsync(string? keepMessage = null, bool keepError = false)
    {
        // Focus is released here; each announcement requests it again.
        _focus.Abandon();
        Update(s => s with { Phase = VoicePhase.Idle, Command = null, Message = keepMessage, IsError = keepError, Rms = 0, Partial = "" });
        await DrainAnnouncementsAsync();
    }

    private async Task FailAsync(string message)
    {
        _feedback.Error();
        // Idle is set before speaking, so the user can start a new turn during the error message.
        Update(s => s with { Phase = VoicePhase.Idle, Command = null, Message = message, IsError = true, Rms = 0, Partial = "" });
        await _speaker.SpeakAsync(message, _ctx.Locale());
        _focus.Abandon();
        await DrainAnnouncementsAsync();
    }

    /// <summary>Очередь объявлений вне диалога: произносятся по одному и только в покое.</summary>
    private async Task DrainAnnouncementsAsync()
    {
        // One announcement at a time, and only while idle.
        while (_currentAnnouncement is null
               && State.Phase == VoicePhase.Idle
               && _announceQueue.First is { } head)
        {
            var next = head.Value;
            _announceQueue.RemoveFirst();
            // Set before awaiting so InterruptAnnouncement can return it to the queue.
            _currentAnnouncement = next;
            var seq = ++_announceSeq;
            _focus.Request();
            _feedback.Done();
            await _speaker.SpeakAsync(next, _ctx.Locale(), _announcementVolume);
            // Прервано: объявление вернулось в голову очереди и, может быть, уже звучит заново.
            if (!ReferenceEquals(_currentAnnouncement, next) || seq != _announceSeq) return;
            _currentAnnouncement = null;
            _focus.Abandon();
        }
    }

    /// <summary>Вернуть озвучиваемое объявление в голову очереди, чтобы после прерывания оно прозвучало снова.</summary>
    private void InterruptAnnouncement()
    {
        var interrupted = _currentAnnouncement;
        if (interrupted is null) return;
        _currentAnnouncement = null;
        _announceQueue.AddFirst(interrupted);
    }

    private void SetState(VoiceUiState next)
    {
        State = next;
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// Reads State at call time, so each change builds on the latest state and raises StateChanged.
    /// </summary>
    private void Update(Func<VoiceUiState, VoiceUiState> change)
    {
        SetState(change(State));
    }

    /// <summary>Колбэки движка распознавания.</summary>
    private sealed class Listener(VoiceSession s) : IVoiceSpeechListener
    {
        public Task OnListeningAsync() => Task.CompletedTask;

        public Task OnRmsAsync(float level)
        {
            if (s.State.Phase == VoicePhase.Listening)
                s.Update(x => x with { Rms = level });
            return Task.CompletedTask;
        }

        public Task OnPartialAsync(string text)
        {
            if (s.State.Phase == VoicePhase.Listening)
                s.Update(x => x with { Partial = text });
            return Task.CompletedTask;
        }

        public Task OnTranscriptAsync(string text)
        {
            // Only the first final result while listening counts; switching to Processing makes
            // later ones no-ops.
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            // The turn was already incremented when listening started, so here it is only
            // captured.
            var turn = s._turn;
            s.Update(x => x with { Phase = VoicePhase.Processing, Partial = text });
            return s.ProcessAsync(turn, () => s._repo.SendTextAsync(text, s._ctx, s._history.ToArray()), text);
        }

        public Task OnAudioAsync(string base64, string mimeType)
        {
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            var turn = s._turn;
            s.Update(x => x with { Phase = VoicePhase.Processing });
            return s.ProcessAsync(turn, () => s._repo.SendAudioAsync(base64, mimeType, s._ctx, s._history.ToArray()),
                "[voice]");
        }

        public Task OnErrorAsync(string reason)
        {
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            var t = s._texts();
            var text = reason switch
            {
                "no_speech" => t.ErrorNoSpeech,
                "mic_unavailable" or "need_permission" => t.NeedMicPermission,
                _ => t.ErrorGeneric
            };
            // Only need_permission raises the permission flag; mic_unavailable shows the same text
            // without it.
            if (reason == "need_permission") s.Update(x => x with { NeedMicPermission = true });
            return s.FailAsync(text);
        }

        public Task OnEndAsync() => Task.CompletedTask;
    }
}
