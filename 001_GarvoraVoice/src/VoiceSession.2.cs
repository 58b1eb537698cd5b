using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Voice;

/// <summary>Сеанс голосового помощника: запись, отправка запроса, подтверждение, исполнение команды, озвучка ответа и очередь объявлений.
/// <para>
/// <b>Автомат фаз</b>: Idle → Listening → Processing → Confirming или Speaking → Idle. Объявления (<see cref="AnnounceAsync" />) —
/// отдельная очередь, она озвучивается только в фазе Idle.
/// Каждый ход увеличивает счётчик <see cref="_turn" />: ответы, пришедшие после отмены или нового хода, отбрасываются.
/// </para></summary>
public sealed class VoiceSession
{
    internal int HistoryCount => _history.Count;

    public VoiceSession(IVoiceContextProvider context, IVoiceActionHandler handler, IVoiceRepository repository,
        IVoiceSpeechEngine speech, IVoiceSpeaker speaker,
        IVoiceFeedback? feedback = null, IVoiceAudioFocus? focus = null, IVoiceMicAuthorizer? mic = null, Func<VoiceTexts>? texts = null, ICoreLog? log = null)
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

    private const int MaxQueuedAnnouncements = 8;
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

    /// <summary>Объявление, которое сейчас озвучивается. <see cref="InterruptAnnouncement" /> возвращает его в начало очереди.</summary>
    string? _currentAnnouncement;

    /// <summary>Номер запуска озвучки объявления; отличает текущее озвучивание от более раннего с тем же текстом.</summary>
    int _announceSeq;

    /// <summary>Номер хода: увеличивается при каждом действии, которое делает более поздние результаты ненужными.
    /// Сетевой ответ сравнивает свой номер хода с текущим, прежде чем что-либо делать.</summary>
    int _turn;

    /// <summary>Журнал реплик (user/assistant) для многоходового диалога; передаётся серверу с каждым запросом.</summary>
    readonly List<ConversationTurn> _history = [];

    /// <summary>Очередь объявлений; при переполнении отбрасываются самые старые.</summary>
    readonly LinkedList<string> _announceQueue = new();

    /// <summary>Громкость объявлений.</summary>
    float _announcementVolume = 1f;

    /// <summary>Последнее объявление — для повтора.</summary>
    public string? LastAnnouncement { get; private set; }

    /// <summary>Текущее состояние для окна.</summary>
    public VoiceUiState State { get; private set; }

    /// <summary>Извещается при каждом изменении состояния.</summary>
    public event Action<VoiceUiState>? StateChanged;

    /// <summary>Доступно ли распознавание речи.</summary>
    public bool IsRecognitionAvailable => _speech.IsRecognitionAvailable();

    /// <summary>Начать запись. Без разрешения на микрофон — сообщение об ошибке; в фазах Listening и Processing ничего не делает.
    /// <paramref name="preferCloud" /> передаётся распознавателю.</summary>
    public async Task StartListeningAsync(bool preferCloud = false)
    {
        // The permission check comes before the phase check, so a denied mic always surfaces the
        // message, even mid-turn.
        if (!await _mic.HasMicPermissionAsync())
        {
            Update(s => s with { NeedMicPermission = true, Message = _texts().NeedMicPermission, IsError = true });
            return;
        }
        if (State.Phase is VoicePhase.Listening or VoicePhase.Processing) return;
        // Bumping the turn first makes any in-flight network reply from an earlier turn stale
        // before recording begins.
        _turn++;
        InterruptAnnouncement(); // своя реплика приоритетна — прерванное объявление возвращается в очередь
        // Stops any assistant reply still playing so it does not overlap the new recording.
        _speaker.Stop();
        _focus.Request();
        _feedback.Listening();
        SetState(new VoiceUiState { Phase = VoicePhase.Listening, SpeakerEnabled = _speaker.IsEnabled });
        await _speech.StartAsync(_ctx.Locale(), preferCloud, _listener);
    }

    /// <summary>Остановить запись; результат придёт слушателю.</summary>
    public Task StopListeningAsync() => State.Phase == VoicePhase.Listening ? _speech.StopAsync() : Task.CompletedTask;

    /// <summary>Кнопка «нажми и говори»: запускает или останавливает запись.</summary>
    public Task TogglePushToTalkAsync() => State.Phase == VoicePhase.Listening ? StopListeningAsync() : StartListeningAsync();

    /// <summary>Отмена на любой фазе: ход сбрасывается, речь глушится, AudioFocus отдаётся, затем ожидающие объявления.</summary>
    public async Task CancelAsync()
    {
        // Incrementing the turn invalidates any pending ProcessAsync result; it will see turn !=
        // _turn and do nothing.
        _turn++;
        InterruptAnnouncement();
        await _speech.CancelAsync();
        _speaker.Stop();
        _focus.Abandon();
        // A fresh state returns to Idle with no message or command, which lets
        // DrainAnnouncementsAsync run right after.
        SetState(new VoiceUiState { SpeakerEnabled = _speaker.IsEnabled });
        await DrainAnnouncementsAsync();
    }

    /// <summary>Текстовый ввод вместо речи: тот же ход, что после распознавания.</summary>
    public async Task SubmitTextAsync(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return;
        // The local copy of the turn is what ProcessAsync later compares against; any cancel or
        // new input before the reply makes it stale.
        var turn = ++_turn;
        InterruptAnnouncement();
        await _speech.CancelAsync();
        _speaker.Stop();
        Update(s => s with { Phase = VoicePhase.Processing, Partial = t, Command = null, Message = null, IsError = false });
        // The history is copied with a spread so later PushTurn calls cannot change what this
        // request sends.
        await ProcessAsync(turn, () => _repo.SendTextAsync(t, _ctx, [.. _history]), t);
    }

    /// <summary>Подтверждение ожидающей команды.</summary>
    public Task ConfirmAsync()
    {
        var cmd = State.Command;
        // Confirm with no pending command is a no-op, so a double tap cannot run the action twice.
        return cmd == null ? Task.CompletedTask : ExecuteAsync(cmd);
    }

    /// <summary>Выбор позиции из кандидатов — уточнённая команда снова проходит маршрутизацию.</summary>
    public Task PickCandidateAsync(string itemId)
    {
        var base_ = State.Command;
        if (base_ == null) return Task.CompletedTask;
        var pick = base_.Candidates?.FirstOrDefault(x => x.ItemId == itemId);
        if (pick == null) return Task.CompletedTask;
        // The refined command goes back through RouteAsync rather than straight to execution, so a
        // destructive action still asks for confirmation.
        return RouteAsync(base_ with
        {
            ItemId = pick.ItemId, ItemName = pick.ItemName,
            CategoryName = pick.CategoryName ?? base_.CategoryName, Candidates = null
        });
    }

    /// <summary>Выбор места из кандидатов — уточнённая команда снова проходит маршрутизацию.</summary>
    public Task PickLocationAsync(string locationId)
    {
        var base_ = State.Command;
        if (base_ == null) return Task.CompletedTask;
        var pick = base_.LocationCandidates?.FirstOrDefault(x => x.LocationId == locationId);
        if (pick == null) return Task.CompletedTask;
        return RouteAsync(base_ with { LocationId = pick.LocationId, LocationName = pick.LocationName, LocationCandidates = null });
    }

    /// <summary>Включение или выключение озвучки.</summary>
    public void SetSpeakerEnabled(bool enabled)
    {
        _speaker.SetEnabled(enabled);
        Update(s => s with { SpeakerEnabled = enabled });
    }

    /// <summary>Сбросить флаг запроса разрешения на микрофон.</summary>
    public void ClearMicPermissionFlag() => Update(s => s with { NeedMicPermission = false });

    /// <summary>Закрыть сообщение результата; только в фазе Idle.</summary>
    public void Dismiss()
    {
        if (State.Phase != VoicePhase.Idle) return;
        Update(s => s with { Message = null, IsError = false, NeedMicPermission = false });
    }

    /// <summary>Громкость объявлений, ограниченная диапазоном 0..1.</summary>
    public void SetAnnouncementVolume(float v) => _announcementVolume = Math.Clamp(v, 0f, 1f);

    /// <summary>Поставить текст в очередь объявлений; озвучивается, когда сеанс в фазе Idle.</summary>
    public async Task AnnounceAsync(string text)
    {
        var msg = text.Trim();
        if (msg.Length == 0) return;
        LastAnnouncement = msg;
        _announceQueue.AddLast(msg);
        while (_announceQueue.Count > MaxQueuedAnnouncements)
            _announceQueue.RemoveFirst(); // при переполнении отбрасываются самые старые
        await DrainAnnouncementsAsync();
    }

    /// <summary>Повторить последнее объявление; если его нет — ничего.</summary>
    public Task RepeatLastAsync() => LastAnnouncement is { } last ? AnnounceAsync(last) : Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _turn++;
        await _speech.CancelAsync();
        _speaker.Shutdown();
        _focus.Abandon();
    }

    /// <summary>Выполнить сетевой запрос хода <paramref name="turn" /> и передать команду на маршрутизацию;
    /// при сбое — <see cref="FailAsync" />. Результаты устаревшего хода отбрасываются.</summary>
    async Task ProcessAsync(int turn, Func<Task<VoiceCommand>> call, string userText)
    {
        VoiceCommand cmd;
        try
        {
            cmd = await call();
        }
        catch (VoiceException vex)
        {
            _log.Warn("voice", vex.Code, null);
            // Failures of a stale turn are logged but not shown, so a cancelled request cannot
            // overwrite the current screen.
            if (turn == _turn)
                await FailAsync(vex.Code == "not_signed_in" ? _texts().ErrorGeneric : _texts().ErrorNetwork);
            return;
        }
        catch (Exception e)
        {
            _log.Warn("voice", "вызов помощника не удался", e);
            if (turn == _turn)
                await FailAsync(_texts().ErrorNetwork);
            return;
        }
        // The user line is added to history only for a live turn, so a cancelled request leaves no
        // trace in the dialog.
        if (turn != _turn) return;
        PushTurn("user", userText);
        await RouteAsync(_handler.Present(cmd));
    }

    async Task RouteAsync(VoiceCommand cmd)
    {
        if (VoiceCommand.InfoActions.Contains(cmd.Action))
        {
            // Info actions always speak something: answer, then error, then confirmation text,
            // then the generic error.
            var answer = (cmd.Answer ?? cmd.Error ?? cmd.Confirmation ?? _texts().ErrorGeneric).Trim();
            PushTurn("assistant", answer);
            // Every info action except "explain" is shown as an error.
            await SpeakThenIdleAsync(answer, isError: cmd.Action != "explain");
            return;
        }
        if (cmd.NeedsCandidatePick || cmd.NeedsLocationPick) { EnterConfirming(cmd); return; }
        // App intents ask first when the server sets Confirm or when the intent is on the
        // destructive list; other app intents run at once.
        if (
            cmd.Action == "app_intent" && (
                cmd.Confirm.GetValueOrDefault()
                || (cmd.Intent is { } intent
                && VoiceCommand.DestructiveIntents.Contains(intent))))
        {
            EnterConfirming(cmd);
            return;
        }
        if (cmd.Action == "app_intent")
        {
            await ExecuteAsync(cmd);
            return;
        }
        if (cmd.IsNonDestructive) { await ExecuteAsync(cmd); return; }
        // Any other action that is not flagged non-destructive falls through to confirmation by
        // default.
        EnterConfirming(cmd);
    }

    void EnterConfirming(VoiceCommand cmd)
    {
        // A missing confirmation text becomes empty, so nothing is spoken or added to history but
        // the command still waits.
        var msg = cmd.Confirmation?.Trim() ?? "";
        Update(s => s with { Phase = VoicePhase.Confirming, Command = cmd, Message = msg, IsError = false, Partial = "" });
        if (msg.Length > 0)
        {
            PushTurn("assistant", msg);
            _speaker.SpeakAsync(msg, _ctx.Locale()); // без await: подтверждение ждёт кнопки, озвучка идёт параллельно
        }
    }

    async Task ExecuteAsync(VoiceCommand cmd)
    {
        // Clearing Command here makes a repeated ConfirmAsync during execution see null and do
        // nothing.
        Update(s => s with { Phase = VoicePhase.Processing, Command = null });
        VoiceOutcome outcome;
        try { outcome = await _handler.HandleAsync(cmd); }
        catch (Exception e) { _log.Warn("voice", "действие " + cmd.Action + " не выполнено", e); outcome = new VoiceOutcome.Failed(_texts().ErrorGeneric); }
        switch (outcome)
        {
            case VoiceOutcome.Ok ok:
                _feedback.Done();
                await SpeakThenIdleAsync(string.IsNullOrWhiteSpace(ok.Message) ? _texts().Done : ok.Message);
                break;
            case VoiceOutcome.Navigated nav:
                _feedback.Done();
                var navMsg = nav.Message ?? cmd.Confirmation;
                if (!string.IsNullOrWhiteSpace(navMsg)) await SpeakThenIdleAsync(navMsg!);
                else await ToIdleAsync(); // сообщения нет — сразу в Idle
                break;
            case VoiceOutcome.Failed f:
                _feedback.Error();
                await SpeakThenIdleAsync(string.IsNullOrWhiteSpace(f.Message) ? _texts().ErrorGeneric : f.Message, isError: true);
                break;
            default:
                _feedback.Error();
                await SpeakThenIdleAsync(_texts().NotSupportedHere, isError: true);
                break;
        }
    }

    /// <summary>Показать и озвучить сообщение в фазе <see cref="VoicePhase.Speaking" />, затем перейти в Idle
    /// (<see cref="ToIdleAsync" />), если фаза за это время не сменилась.</summary>
    async Task SpeakThenIdleAsync(string message, bool isError = false)
    {
        Update(s => s with { Phase = VoicePhase.Speaking, Command = null, Message = message, IsError = isError, Partial = "" });
        await _speaker.SpeakAsync(message, _ctx.Locale());
        // If a cancel or new turn changed the phase while speaking, the session is not forced back
        // to Idle.
        if (State.Phase == VoicePhase.Speaking) await ToIdleAsync(message, isError);
    }

    /// <summary>Переход в Idle: AudioFocus отдаётся, затем ожидающие объявления (<see cref="DrainAnnouncementsAsync" />).</summary>
    async Task ToIdleAsync(string? keepMessage = null, bool keepError = false)
    {
        _focus.Abandon();
        Update(s => s with { Phase = VoicePhase.Idle, Command = null, Message = keepMessage, IsError = keepError, Rms = 0f, Partial = "" });
        await DrainAnnouncementsAsync();
    }

    /// <summary>Ошибка хода: фаза Idle с сообщением об ошибке, озвучка сообщения, AudioFocus отдаётся, затем ожидающие объявления.</summary>
    async Task FailAsync(string message)
    {
        _feedback.Error();
        // Unlike ToIdleAsync, the phase becomes Idle before speaking, so the error text stays
        // visible while it is spoken.
        Update(s => s with { Phase = VoicePhase.Idle, Command = null, Message = message, IsError = true, Rms = 0f, Partial = "" });
        await _speaker.SpeakAsync(message, _ctx.Locale());
        _focus.Abandon();
        await DrainAnnouncementsAsync();
    }

    /// <summary>Добавить реплику (<c>user</c>/<c>assistant</c>) в журнал: последние 10 штук, текст до 300 символов.</summary>
    void PushTurn(string role, string text)
    {
        // Example: a 450-character reply is stored as its first 300 characters; the eleventh entry
        // pushes out the oldest.
        _history.Add(new ConversationTurn(role, text.Length > 300 ? text[..300] : text));
        while (_history.Count > 10) _history.RemoveAt(0);
    }

    /// <summary>Озвучить объявления из очереди, пока сеанс в фазе Idle.</summary>
    async Task DrainAnnouncementsAsync()
    {
        while (true)
        {
            // Only one announcement plays at a time; a second drain started while one is speaking
            // returns here.
            if (_currentAnnouncement != null) return;
            if (State.Phase != VoicePhase.Idle) return; // идёт ход — объявления подождут
            var first = _announceQueue.First;
            if (first == null) return;
            var next = first.Value;
            _announceQueue.RemoveFirst();
            _currentAnnouncement = next;
            var seq = ++_announceSeq;
            _focus.Request();
            _feedback.Done();
            await _speaker.SpeakAsync(next, _ctx.Locale(), _announcementVolume);
            // InterruptAnnouncement clears _currentAnnouncement, so a changed reference means it
            // was put back in the queue and a turn now owns the audio.
            if (!ReferenceEquals(_currentAnnouncement, next) || seq != _announceSeq) return; // объявление прервано
            _currentAnnouncement = null;
            _focus.Abandon();
        }
    }

    /// <summary>Прервать текущее объявление и вернуть его в начало очереди.</summary>
    void InterruptAnnouncement()
    {
        var cur = _currentAnnouncement;
        if (cur == null) return;
        _currentAnnouncement = null;
        // AddFirst lets the interrupted text play again first; it can push the queue one past
        // MaxQueuedAnnouncements until the next AnnounceAsync trims it.
        _announceQueue.AddFirst(cur);
    }

    void SetState(VoiceUiState next)
    {
        State = next;
        StateChanged?.Invoke(next);
    }

    void Update(Func<VoiceUiState, VoiceUiState> change) => SetState(change(State));

    private sealed class Listener(VoiceSession s) : IVoiceSpeechListener
    {
        public Task OnListeningAsync() => Task.CompletedTask;

        public Task OnRmsAsync(float level)
        {
            if (s.State.Phase == VoicePhase.Listening) s.Update(x => x with { Rms = level });
            return Task.CompletedTask;
        }

        public Task OnPartialAsync(string text)
        {
            if (s.State.Phase == VoicePhase.Listening) s.Update(x => x with { Partial = text });
            return Task.CompletedTask;
        }

        public Task OnTranscriptAsync(string text)
        {
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            // The current turn is captured without incrementing; StartListeningAsync already
            // started this turn.
            var turn = s._turn;
            s.Update(x => x with { Phase = VoicePhase.Processing, Partial = text });
            return s.ProcessAsync(turn, () => s._repo.SendTextAsync(text, s._ctx, [.. s._history]), text);
        }

        public Task OnAudioAsync(string base64, string mimeType)
        {
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            var turn = s._turn;
            s.Update(x => x with { Phase = VoicePhase.Processing });
            // Audio input is logged in history as the fixed marker "[voice]" because no transcript
            // exists.
            return s.ProcessAsync(turn, () => s._repo.SendAudioAsync(base64, mimeType, s._ctx, [.. s._history]), "[voice]");
        }

        public Task OnErrorAsync(string reason)
        {
            if (s.State.Phase != VoicePhase.Listening) return Task.CompletedTask;
            var texts = s._texts();
            var msg = reason switch
            {
                "no_speech" => texts.ErrorNoSpeech,
                "mic_unavailable" => texts.NeedMicPermission, "need_permission" => texts.NeedMicPermission,
                _ => texts.ErrorGeneric
            };
            // Only need_permission raises the permission flag; mic_unavailable shows the same text
            // without it.
            if (reason == "need_permission") s.Update(x => x with { NeedMicPermission = true });
            return s.FailAsync(msg);
        }

        public Task OnEndAsync() =>
            // намеренно пусто: фазу меняют OnTranscript / OnAudio / OnError
            Task.CompletedTask;
    }
}
