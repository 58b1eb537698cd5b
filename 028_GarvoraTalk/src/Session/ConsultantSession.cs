/*
 * Runs the voice consultant as a chain of async turns. Each turn listens through the router's
 * speech engine, sends the question or recorded clip to the injected ask function, appends a
 * ConsultTurn, and plays the answer. After playback ends without being stopped, it opens a
 * follow-up listening window. LaunchTurn owns one CancellationTokenSource per turn, and every
 * public control method cancels it first. State changes go through Set, which refuses to write
 * once the turn's token is cancelled, so a superseded turn cannot overwrite the state left by
 * Cancel or by a newer turn.
 */
using System.Collections.Generic;
using Garvora.Core.Support;
using Garvora.Talk.Api;
using Garvora.Talk.Audio;
using Garvora.Talk.Speech;

namespace Garvora.Talk.Session;

/// <summary>Одна реплика разговора. <paramref name="Sources"/> — из ответа, по <c>docId</c>.</summary>
public sealed record ConsultTurn(string Question, string Full, string Spoken, bool? Found, IReadOnlyList<KbAskSource> Sources);

/// <summary>Режим «Консультант» — ходы по кругу. <see cref="Activate"/> во время <c>SPEAKING</c> останавливает речь и начинает слушание с нуля (<c>barge-in</c>); во время <c>LISTENING</c> идущий ход отменяется; во время <c>THINKING</c> ничего не меняется; в остальных состояниях начинается новое слушание.</summary>
public sealed class ConsultantSession : ITalkSession
{
    /// <summary>
    /// Follow-up listening window in milliseconds; it also serves as the speech start timeout for
    /// follow-up listens.
    /// </summary>
    public const int FollowUpMs = 8000;
    /// <summary>
    /// Start timeout for a fresh, non-follow-up listen.
    /// </summary>
    public const int StartTimeoutMs = 8000;

    public TalkState State { get; private set; } = TalkState.Idle;
    /// <summary>
    /// Always replaced with a new array and never mutated in place, so a list already handed to
    /// TurnsChanged stays unchanged.
    /// </summary>
    public IReadOnlyList<ConsultTurn> Turns { get; private set; } = Array.Empty<ConsultTurn>();
    /// <summary>
    /// One language key drives speech recognition, speech synthesis engine choice and the ask
    /// request.
    /// </summary>
    public string Lang { get; set; } = "en";

    public ConsultantSession(IEngineRouter router, Func<KbAskRequest, CancellationToken, Task<KbAskResponse>> ask,
        IAudioLoop loop, ITtsEngine mp3Tts, IEarcons? earcons = null, Func<long>? clock = null,
        int followUpMs = FollowUpMs, Action<bool>? onActiveChanged = null, ICoreLog? log = null)
    {
        _router = router;
        _ask = ask;
        _loop = loop;
        _mp3Tts = mp3Tts;
        _earcons = earcons ?? SilentEarcons.Instance;
        // The default clock gives Unix milliseconds; it feeds follow-up deadlines and playback
        // item ids.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _followUpMs = followUpMs;
        _onActiveChanged = onActiveChanged ?? (_ => { });
        _log = log ?? NullCoreLog.Instance;
    }

    /// <summary>
    /// Convenience overload: binds the repository's AskAsync as the ask function, uses the real
    /// clock and the default follow-up window.
    /// </summary>
    public ConsultantSession(
        IEngineRouter router,
        KbAskRepository repo,
        IAudioLoop loop,
        ITtsEngine mp3Tts,
        IEarcons? earcons,
        Action<bool>? onActiveChanged,
        ICoreLog? log = null)
        : this(router, repo.AskAsync, loop, mp3Tts, earcons, null, FollowUpMs, onActiveChanged, log) { }

    /// <summary>
    /// Both events are raised synchronously from Set or SetTurns, which also run inside turns in
    /// progress.
    /// </summary>
    public event Action<TalkState>? StateChanged;
    public event Action<IReadOnlyList<ConsultTurn>>? TurnsChanged;

    /// <summary>
    /// Cleared at the start of every ask; only a 403 failure leaves the server message here.
    /// </summary>
    public string? FailMessage { get; private set; }

    /// <summary>
    /// В какой собранной БЗ спрашивать. Смена начинает разговор заново.
    /// </summary>
    public string CollectionId
    {
        get => _collectionId;
        set
        {
            // Assigning the same id keeps the chat; a different id drops ChatId, so the next ask
            // starts a new server chat. Turns are kept.
            if (_collectionId == value) return;
            _collectionId = value;
            ChatId = null;
        }
    }

    /// <summary>
    /// Продолжение разговора.
    /// </summary>
    public string? ChatId { get; private set; }

    /// <summary>Текущий ход; в штатной обработке <see cref="_job"/> убирает только тот, кто владеет этим ходом.</summary>
    System.Threading.Tasks.Task _turn = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>Текущий ход; либо его отменяет другой ход, либо размен с сервером приходит к концу.</summary>
    internal System.Threading.Tasks.Task CurrentTurn => _turn;

    /// <summary>
    /// "main" is never sent to the server; AskAndSpeakAsync turns it into a null CollectionId.
    /// </summary>
    string _collectionId = "main";

    /// <summary>Пользователь спрашивает — клавишей, жестом мыши, кнопкой или треем.</summary>
    public void Activate(Trigger trigger)
    {
        // Any state not listed, such as Idle, Failed or FollowUp, falls to default and starts a
        // fresh listen, which cancels any follow-up turn still running.
        switch (State)
        {
            case TalkState.Speaking:
                Interrupt();
                break;
            case TalkState.Listening:
                Cancel();
                break;
            case TalkState.ThinkingState:
                break;
            default:
                LaunchTurn(ct => ListenTurnAsync(false, ct));
                break;
        }
        // Logs the state after the switch. Because a launched turn runs until its first await,
        // this may already show the new turn's state.
        _log.Debug("talk", $"activate {trigger} → {State}");
    }

    /// <summary>Вопрос словами — без слушания.</summary>
    public void AskText(string text)
    {
        // Whitespace-only input is ignored, and the current turn is not cancelled.
        var q = text.Trim();
        if (q.Length == 0) return;
        LaunchTurn(ct => AskAndSpeakAsync(q, null, ct));
    }

    /// <summary>Новый разговор — без прежних реплик и продолжения.</summary>
    public void NewChat()
    {
        // Cancel comes first so a running turn cannot store a ChatId or append a turn after the
        // reset.
        Cancel();
        ChatId = null;
        SetTurns(Array.Empty<ConsultTurn>());
    }

    /// <summary>Остановить речь и начать слушание с нуля.</summary>
    public void Interrupt()
    {
        // Cancels the old turn before stopping playback, so its SpeakAsync sees cancellation
        // instead of a stopped result that would set Idle.
        CancelJob();
        _loop.StopPlayback();
        LaunchTurn(ct => ListenTurnAsync(false, ct));
    }

    /// <summary>Отменить ход — и по клавише, и кнопкой.</summary>
    public void Cancel()
    {
        CancelJob();
        _loop.StopPlayback();
        Set(TalkState.Idle);
    }

    /// <summary>Полный выход — вместе с микрофоном.</summary>
    public void Close()
    {
        Cancel();
        _loop.Close();
        _earcons.Release();
    }

    void CancelJob()
    {
        // _job is cleared before Cancel runs. Re-entrant calls from cancellation callbacks
        // therefore find nothing to cancel twice.
        var job = _job;
        _job = null;
        if (job == null) return;
        job.Cancel();
        job.Dispose();
    }

    /// <summary>
    /// Новый ход кладёт в <see cref="_turn"/> свой <see cref="System.Threading.Tasks.Task"/>.
    /// </summary>
    void LaunchTurn(Func<CancellationToken, Task> block)
    {
        // Only one turn is live at a time: the previous token is cancelled and disposed before the
        // new source is installed.
        CancelJob();
        var job = new CancellationTokenSource();
        _job = job;
        _turn = RunTurnAsync(block, job.Token);
    }

    /// <summary>
    /// Cancellation of its own token ends the turn quietly. Any other exception, or cancellation
    /// from elsewhere while the token is live, is logged and shown as a "client" failure.
    /// </summary>
    async Task RunTurnAsync(Func<CancellationToken, Task> block, CancellationToken ct)
    {
        try { await block(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.Error("talk", "consultant turn crashed", ex);
            if (!ct.IsCancellationRequested) Fail("client", ct);
        }
    }

    async Task ListenTurnAsync(bool followUp, CancellationToken ct)
    {
        // Язык движка проверяется <em>до</em> сигнала: иначе ответ «язык не распознаётся» пришёл бы
        // пользователю сначала как «слушаю», а уже потом как ошибка.
        var engine = await _router.SttAsync(Lang);
        // The router call can outlast a cancel, so the turn stops here before it signals
        // listening.
        ct.ThrowIfCancellationRequested();
        if (followUp)
        {
            _earcons.FollowUp();
            // FollowUp carries an absolute deadline; with clock 1,000,000 and 8000 ms it is
            // 1,008,000.
            Set(new TalkState.FollowUp(_clock() + _followUpMs), ct);
        }
        else
        {
            _earcons.Listening();
            Set(new TalkState.Listening(""), ct);
        }

        SpeechEvent.Final? final = null;
        SpeechEvent.Error? error = null;
        // Ends an utterance after 700 ms of silence and caps it at 30 s. The start timeout is the
        // follow-up window or StartTimeoutMs.
        var request = new SpeechRequest(Lang, SpeechInput.OwnMic, Partials: true, EndpointSilenceMs: 700, MaxUtteranceMs: 30000,
            StartTimeoutMs: followUp ? _followUpMs : StartTimeoutMs);
        // Partials update the listening text live; only the last Final and the last Error are kept
        // for after the stream ends.
        await foreach (var ev in engine.ListenAsync(request, ct).WithCancellation(ct))
        {
            switch (ev)
            {
                case SpeechEvent.Partial p:
                    Set(new TalkState.Listening(p.Text), ct);
                    break;
                case SpeechEvent.Final f:
                    final = f;
                    break;
                case SpeechEvent.Error e:
                    error = e;
                    break;
            }
        }
        ct.ThrowIfCancellationRequested();

        // A Final with blank text still counts if it carries an audio clip, which is then sent
        // instead of text.
        if (final == null || (string.IsNullOrWhiteSpace(final.Text) && final.Clip == null))
        {
            var code = error?.Code ?? "no_match";
            // Silence in a follow-up window is a normal end of the conversation, not an error.
            if (code == "no_match" && followUp) { Set(TalkState.Idle, ct); return; }
            // Maps engine codes to UI codes, for example "network" to "offline"; unknown codes
            // become "stt".
            Fail(code == "no_match"     ? "no_speech"
               : code == "permission"   ? "permission"
               : code == "lang_unsupported" ? "lang_unsupported"
               : code == "network"      ? "offline"
               : "stt", ct);
            return;
        }
        await AskAndSpeakAsync(final.Text?.Trim(), final.Clip, ct);
    }

    async Task AskAndSpeakAsync(string? text, byte[]? clip, CancellationToken ct)
    {
        _earcons.Thinking();
        Set(TalkState.Thinking, ct);
        FailMessage = null;

        // Голос — из того же выбора, что и слух, и берётся до запроса.
        var speakEngine = await _router.TtsAsync(Lang);
        // Question and Audio are mutually exclusive: a clip sends no text and text sends no clip.
        var request = new KbAskRequest
        {
            Question = clip == null ? text : null,
            Audio = clip == null ? null : KbAskAudio.FromClip(clip),
            ChatId = ChatId,
            CollectionId = CollectionId == "main" ? null : CollectionId,
            AnswerStyle = "voice",
            // Синтез на сервере нужен, только если отвечать не голосом ОС.
            Tts = speakEngine.Kind != EngineKind.Local,
            Lang = Lang,
        };
        KbAskResponse resp;
        try { resp = await _ask(request, ct); }
        catch (KbAskException ex)
        {
            // A failure caused by cancellation rethrows here and is swallowed by RunTurnAsync
            // without showing an error.
            ct.ThrowIfCancellationRequested();
            FailMessage = ex.Status == 403 ? ex.Message : null;
            Fail(FailCode(ex, clip != null), ct);
            return;
        }
        ct.ThrowIfCancellationRequested();

        // A spoken question has no local text, so the server's transcription is used, falling back
        // to an empty string.
        var heard = text ?? resp.Heard ?? "";
        // Keeps the previous chat id when the response omits one.
        ChatId = resp.ChatId ?? ChatId;

        // Sources are deduplicated by DocId, or by FileName when DocId is empty.
        var sources = resp.Sources.DistinctBy(s => s.DocId.Length > 0 ? s.DocId : s.FileName).ToList();
        Turns = Turns.Concat(new[] { new ConsultTurn(heard, resp.DisplayText, resp.SpeakText, resp.Found, sources) }).ToArray();
        TurnsChanged?.Invoke(Turns);

        var speech = new TalkState.Speaking(resp.SpeakText, resp.DisplayText,
            sources.Select(s => s.FileName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList());
        Set(speech, ct);

        var outcome = await SpeakAsync(resp, speakEngine, ct);
        ct.ThrowIfCancellationRequested();
        // A stopped playback ends the conversation. A finished playback, or no playback at all,
        // opens a follow-up listen, so turns chain until silence, a stop or a cancel.
        if (outcome is PlaybackResult.StoppedResult) Set(TalkState.Idle, ct);
        else await ListenTurnAsync(true, ct);
    }

    async Task<PlaybackResult> SpeakAsync(KbAskResponse resp, ITtsEngine chosen, CancellationToken ct)
    {
        var phrase = resp.SpeakText;
        // With nothing to say, the chain goes straight to the follow-up listen.
        if (string.IsNullOrWhiteSpace(phrase)) return PlaybackResult.Done;

        // Server mp3 takes priority over the chosen engine; a null or malformed payload falls
        // through to local speech if that engine is local.
        var mp3 = Decode(resp.TtsMp3B64);
        ITtsEngine engine;
        SpeakItem item;
        if (mp3 != null)
        {
            engine = _mp3Tts;
            item = new SpeakItem(phrase, resp.Lang ?? Lang, $"consult-{_clock()}", mp3);
        }
        else if (chosen.Kind == EngineKind.Local)
        {
            // Речь ОС — только когда сервер не прислал mp3.
            engine = chosen;
            item = new SpeakItem(phrase, string.IsNullOrWhiteSpace(resp.Lang) ? Lang : resp.Lang!, $"consult-{_clock()}", null);
        }
        else return PlaybackResult.Done;

        var audio = await engine.SynthesizeAsync(item, ct);
        ct.ThrowIfCancellationRequested();

        return audio == null ? PlaybackResult.Done : await _loop.PlayAsync(audio, "consultant", ct);
    }

    /// <summary>
    /// Returns null on a null or invalid base64 string and never throws.
    /// </summary>
    static byte[]? Decode(string? b64)
    {
        if (b64 == null) return null;
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { return null; }
    }

    internal static string FailCode(KbAskException e, bool sentClip)
    {
        // Status 0 marks failures before any HTTP response, told apart by Error. A null exception
        // or an unlisted status gives "server". For example, 400 with "question_required" and a
        // sent clip gives "lang_unsupported"; without a clip it gives "client".
        return e?.Status switch
        {
            402 => "budget",
            403 => "subscription",
            429 => "busy",
            400 when LangErrors.Contains(e.Error) => "lang_unsupported",
            // <c>question</c> и <c>audio</c> взаимоисключают, так что 400 <c>question_required</c>
            // при отправленной записи означает язык, который сервер не распознаёт.
            400 when e.Error == "question_required" && sentClip => "lang_unsupported",
            400 => "client",
            422 => "no_speech",
            // <c>HttpRequestException</c>/<c>TaskCanceledException</c> — отвал до сервера.
            0 when e.Error == "not_signed_in" => "signed_out",
            0 when e.Error == "timeout" => "timeout",
            0 => "offline",
            _ => "server",
        };
    }

    void Fail(string code, CancellationToken ct)
    {
        // Only "client" failures are logged here; other codes are expected outcomes.
        if (code == "client") _log.Warn("talk", "consultant: ошибка клиента (400 или сбой хода)");
        _earcons.Error();
        Set(new TalkState.Failed(code), ct);
    }

    void Set(TalkState s, CancellationToken ct)
    {
        // This guard keeps a cancelled turn from overwriting state; it throws into the turn's
        // handler instead.
        ct.ThrowIfCancellationRequested();
        Set(s);
    }

    void Set(TalkState s)
    {
        State = s;
        // микрофон активен всё время разговора: слушание, раздумье, ответ, окно продолжения
        var active = s is TalkState.Listening or TalkState.ThinkingState or TalkState.Speaking or TalkState.FollowUp;
        // The callback fires only when the active flag flips, not on every change between active
        // states; Idle and Failed count as inactive.
        if (active != _active) { _active = active; _onActiveChanged(active); }
        StateChanged?.Invoke(s);
    }

    void SetTurns(IReadOnlyList<ConsultTurn> turns)
    {
        Turns = turns;
        TurnsChanged?.Invoke(turns);
    }

    /// <summary>
    /// Ordinal server error strings that turn a 400 into "lang_unsupported".
    /// </summary>
    static readonly HashSet<string> LangErrors = new(StringComparer.Ordinal)
    {
        "stt_lang_unsupported", "lang_required_for_audio", "audio_requires_voice",
    };


    readonly IEngineRouter _router;
    readonly Func<KbAskRequest, CancellationToken, Task<KbAskResponse>> _ask;
    readonly IAudioLoop _loop;
    readonly ITtsEngine _mp3Tts;
    readonly IEarcons _earcons;
    readonly Func<long> _clock;
    readonly int _followUpMs;
    readonly Action<bool> _onActiveChanged;
    readonly ICoreLog _log;
    /// <summary>
    /// Token source of the live turn; null after CancelJob until the next LaunchTurn.
    /// </summary>
    CancellationTokenSource? _job;
    /// <summary>
    /// Last value reported to the active callback; it starts false, matching Idle.
    /// </summary>
    bool _active;
}
