/*
 * Runs one speech-capture session at a time, either through the Windows dictation recognizer or by
 * recording a microphone clip that is handed to the listener as base64 audio. StartAsync cancels
 * any previous session, bumps a generation counter and uses the native path only when cloud isn't
 * preferred, the locale isn't in the cloud list and a dictation tag is found. Native start
 * failures other than access denial fall back to the clip path. Every listener callback goes
 * through Post, which returns to the captured synchronization context and drops callbacks from a
 * stale generation. Deliver lets only the first final result through, followed by OnEndAsync.
 */
using Garvora.Voice;

using Windows.Globalization;
using Windows.Media.SpeechRecognition;

using System.Globalization;
using System.Text;

using Garvora.Core.Support;

namespace Garvora.Voice.Windows.Speech;

/// <summary>
/// Распознавание речи Windows: нативный локальный путь диктовки
/// (<c>ru-RU</c> через <c>SpeechRecognizer.SupportedTopicLanguages</c>) и
/// облачный путь — клип с микрофона.
/// </summary>
public sealed class WindowsSpeechEngine : IVoiceSpeechEngine
{
    /// <summary>
    /// Compared with e.HResult to classify failures: access denied becomes need_permission, while
    /// the privacy value only changes the log message before the cloud fallback.
    /// </summary>
    private const int AccessDenied = -2147024891;
    private const int PrivacyPolicyNotAccepted = -2147199735;

    /// <summary>Тишина в конце высказывания — стоп (диктовка Windows по умолчанию — 20 с).</summary>
    public static readonly TimeSpan EndSilence = TimeSpan.FromSeconds(1.6);

    /// <summary>Потолок облачного клипа.</summary>
    public static readonly TimeSpan MaxClip = TimeSpan.FromSeconds(28);

    private readonly ICoreLog _log;

    private SpeechRecognizer? _recognizer;
    private MicClipRecorder? _clip;
    private CancellationTokenSource? _clipLimit;
    private IVoiceSpeechListener? _listener;
    private SynchronizationContext? _ui;
    private bool _cloud;
    /// <summary>
    /// Incremented by every start and cancel; callbacks capture the value current at start and are
    /// discarded once it moves on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Holds committed dictation segments; locked because recognizer events and CompleteNative read
    /// and write it from different threads.
    /// </summary>
    private readonly StringBuilder _text = new();
    /// <summary>
    /// Starts true so StopAsync does nothing before the first start; Deliver sets it, so the first
    /// final result wins.
    /// </summary>
    private bool _finished = true;

    public WindowsSpeechEngine(ICoreLog? log = null) => _log = log ?? NullCoreLog.Instance;

    /// <summary>Установлен ли языковой пакет диктовки.</summary>
    public bool IsRecognitionAvailable()
    {
        try { return SpeechRecognizer.SupportedTopicLanguages.Count > 0; }
        catch (Exception) { return false; }
    }

    /// <summary>Нормализованный тег диктовки для локали приложения.</summary>
    public static string? DictationTag(string locale)
    {
        try
        {
            var langs = SpeechRecognizer.SupportedTopicLanguages.Select(l => l.LanguageTag).ToList();
            // A null result here, or any exception, makes StartAsync take the cloud path.
            return DictationLocale.Pick(locale, langs, RegionInfo.CurrentRegion.TwoLetterISORegionName);
        }
        catch (Exception) { return null; }
    }

    public async Task StartAsync(string locale, bool preferCloud, IVoiceSpeechListener listener)
    {
        // Cancelling first releases the old recorder or recognizer and voids its queued callbacks;
        // the following increment gives this run its own generation.
        await CancelInternalAsync();
        var gen = ++_generation;
        _listener = listener;
        // Null when started off a UI context, in which case Post runs callbacks inline.
        _ui = SynchronizationContext.Current;
        _finished = false;
        _text.Clear();
        // With preferCloud true the tag is null whatever languages are installed, so the clip path
        // is used.
        var tag = preferCloud || VoiceConstants.CloudSttLocales.Contains(locale) ? null : DictationTag(locale);
        if (tag is null)
        {
            await StartCloudAsync(gen);
            return;
        }
        try
        {
            await StartNativeAsync(tag, gen);
        }
        catch (Exception e) when (e.HResult == AccessDenied || e is UnauthorizedAccessException)
        {
            // Permission denial ends the session without trying the clip path.
            Deliver(gen, l => l.OnErrorAsync("need_permission"));
        }
        catch (Exception e)
        {
            _log.Info("voice", e.HResult == PrivacyPolicyNotAccepted
                ? "диктовка Windows выключена в настройках конфиденциальности — облачный путь"
                : $"распознаватель Windows: {e.GetType().Name} 0x{e.HResult:X8} — облачный путь");
            await DisposeRecognizerAsync();
            // The fallback is skipped if a cancel or new start happened during disposal or a
            // result was already delivered.
            if (gen == _generation && !_finished)
                await StartCloudAsync(gen);
        }
    }

    public async Task StopAsync()
    {
        if (_finished) return;
        if (_cloud)
        {
            await FinishCloudAsync(_generation);
            return;
        }
        var rec = _recognizer;
        if (rec is not null)
        {
            // A normal stop raises Completed, which calls CompleteNative; if stopping throws,
            // Unknown with no text falls to the default branch and retries via the clip path.
            try { await rec.ContinuousRecognitionSession.StopAsync(); }
            catch (Exception) { CompleteNative(_generation, SpeechRecognitionResultStatus.Unknown); }
        }
    }

    public Task CancelAsync() => CancelInternalAsync();

    private async Task StartNativeAsync(string tag, int gen)
    {
        var rec = new SpeechRecognizer(new Language(tag));
        _recognizer = rec;
        _cloud = false;
        rec.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
        // A non-success status throws into StartAsync's general catch, which falls back to the
        // clip path.
        var compile = await rec.CompileConstraintsAsync();
        if (compile.Status != SpeechRecognitionResultStatus.Success)
            throw new InvalidOperationException($"constraints: {compile.Status}");
        rec.Timeouts.InitialSilenceTimeout = TimeSpan.FromSeconds(6);
        rec.Timeouts.EndSilenceTimeout = EndSilence;
        // The same 1.6 s governs end of utterance and auto-stop of the continuous session; initial
        // silence allows 6 s.
        rec.ContinuousRecognitionSession.AutoStopSilenceTimeout = EndSilence;
        rec.HypothesisGenerated += (_, a) =>
        {
            string partial;
            // Partial text is committed segments plus the current hypothesis: committed " hello"
            // with hypothesis "wor" gives "hello wor".
            lock (_text) partial = (_text + " " + a.Hypothesis.Text).Trim();
            Post(gen, l => l.OnPartialAsync(partial));
        };
        rec.ContinuousRecognitionSession.ResultGenerated += (_, a) =>
        {
            // Only successful, non-blank segments are kept, each prefixed with a space that the
            // final Trim removes.
            if (a.Result.Status == SpeechRecognitionResultStatus.Success && !string.IsNullOrWhiteSpace(a.Result.Text))
                lock (_text) _text.Append(' ').Append(a.Result.Text);
        };
        rec.ContinuousRecognitionSession.Completed += (_, a) => CompleteNative(gen, a.Status);
        rec.StateChanged += (_, a) =>
        {
            // Fixed levels 4 and 0 mark sound start and end; no measured level is reported on this
            // path.
            if (a.State == SpeechRecognizerState.SoundStarted) Post(gen, l => l.OnRmsAsync(4f)); // звук пришёл
            else if (a.State == SpeechRecognizerState.SoundEnded) Post(gen, l => l.OnRmsAsync(0f));
        };
        await rec.ContinuousRecognitionSession.StartAsync();
        Post(gen, l => l.OnListeningAsync());
    }

    /// <summary>Финал нативного распознавания: речь есть — транскрипт, иначе облачный путь.</summary>
    private void CompleteNative(int gen, SpeechRecognitionResultStatus status)
    {
        string text;
        lock (_text) text = _text.ToString().Trim();
        if (text.Length > 0)
        {
            Deliver(gen, l => l.OnTranscriptAsync(text));
            return;
        }
        // With no text, a normal end, timeout or user cancel reports no_speech, a missing
        // microphone reports mic_unavailable, and other statuses retry through the clip path.
        switch (status)
        {
            case SpeechRecognitionResultStatus.Success:
            case SpeechRecognitionResultStatus.TimeoutExceeded:
            case SpeechRecognitionResultStatus.UserCanceled:
                Deliver(gen, l => l.OnErrorAsync("no_speech"));
                break;
            case SpeechRecognitionResultStatus.MicrophoneUnavailable:
                Deliver(gen, l => l.OnErrorAsync("mic_unavailable"));
                break;
            default:
                _log.Info("voice", $"диктовка Windows: {status} — облачный путь");
                // Routed through Post so a stale generation skips the retry.
                Post(gen, async _ =>
                {
                    await DisposeRecognizerAsync();
                    if (gen == _generation && !_finished) await StartCloudAsync(gen);
                });
                break;
        }
    }

    private async Task StartCloudAsync(int gen)
    {
        // Set before recording starts so StopAsync routes to FinishCloudAsync.
        _cloud = true;
        var clip = new MicClipRecorder();
        _clip = clip;
        try { await clip.StartAsync(); }
        catch (Exception e)
        {
            await clip.DisposeAsync();
            _clip = null;
            var reason = e is UnauthorizedAccessException || e.HResult == AccessDenied ? "need_permission" : "mic_unavailable";
            _log.Info("voice", $"микрофон: {e.GetType().Name} 0x{e.HResult:X8} → {reason}");
            Deliver(gen, l => l.OnErrorAsync(reason));
            return;
        }
        // A cancel or restart during recorder startup already disposed this clip, so nothing more
        // is posted.
        if (gen != _generation) return;
        Post(gen, l => l.OnListeningAsync());
        // A constant level signals activity; no further level updates follow on this path.
        Post(gen, l => l.OnRmsAsync(3f));
        var limit = new CancellationTokenSource();
        _clipLimit = limit;
        // After 28 s the clip is finished automatically unless FinishCloudAsync or a cancel has
        // cancelled the token first.
        _ = Task.Delay(MaxClip, limit.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) Post(gen, _ => FinishCloudAsync(gen));
        }, TaskScheduler.Default);
    }

    private async Task FinishCloudAsync(int gen)
    {
        // Stop and the timer can both call this; the first clears _clip, so the second returns
        // here.
        if (gen != _generation || _finished || _clip is null) return;
        _clipLimit?.Cancel();
        var clip = _clip;
        _clip = null;
        byte[]? pcm = null;
        try { if (clip is not null) pcm = await clip.StopAsync(); }
        catch (Exception e) { _log.Warn("voice", "остановка записи", e); }
        // A failed stop or a null encoding result reports no_speech.
        if (pcm is not null && WavClip.Encode(pcm) is { } enc)
            Deliver(gen, l => l.OnAudioAsync(enc.Base64, enc.MimeType));
        else
            Deliver(gen, l => l.OnErrorAsync("no_speech"));
    }

    private async Task CancelInternalAsync()
    {
        _generation++; // гасит очередь колбэков: финал отменённого запуска не доставится
        _finished = true;
        _clipLimit?.Cancel();
        _clipLimit = null;
        var clip = _clip;
        // _clip is cleared before awaiting so a concurrent finish sees null.
        if (clip is not null) { _clip = null; await clip.DisposeAsync(); }
        await DisposeRecognizerAsync();
        _cloud = false;
    }

    private async Task DisposeRecognizerAsync()
    {
        var rec = _recognizer;
        _recognizer = null;
        if (rec is null) return;
        try
        {
            // Only an active session is cancelled; errors are swallowed so Dispose still runs.
            if (rec.State != SpeechRecognizerState.Idle)
                await rec.ContinuousRecognitionSession.CancelAsync();
        }
        catch (Exception) { }
        rec.Dispose();
    }

    /// <summary>Однократная финализация: повторный финал не доставляется.</summary>
    private void Deliver(int gen, Func<IVoiceSpeechListener, Task> block) => Post(gen, async l =>
    {
        // Later deliveries return here without reaching the listener; the recognizer is disposed
        // before the result is handed over.
        if (_finished) return;
        _finished = true;
        _clipLimit?.Cancel();
        if (!_cloud) await DisposeRecognizerAsync();
        await block(l);
        await l.OnEndAsync();
    });

    /// <summary>
    /// Колбэк — в UI-потоке; вызывающий (WinRT-поток) не ждёт его: синхронный
    /// Close из делегата дедлочил бы. Запуск отменённого прогона глотается.
    /// </summary>
    private void Post(int gen, Func<IVoiceSpeechListener, Task> block)
    {
        void Run()
        {
            // The generation is checked when the callback runs, not when posted, so a cancel
            // between the two drops it.
            if (gen != _generation || _listener is not { } l) return;
            _ = RunSafe(block, l);
        }
        var ui = _ui;
        // Posts only when on a different context; on the same context, or with none captured, it
        // runs inline.
        if (ui is not null && SynchronizationContext.Current != ui)
            ui.Post(_ => Run(), null);
        else
            Run();
    }

    private async Task RunSafe(Func<IVoiceSpeechListener, Task> block, IVoiceSpeechListener l)
    {
        // Listener exceptions are logged and never propagate to the recognizer or timer thread.
        try { await block(l); }
        catch (Exception e) { _log.Warn("voice", "колбэк распознавания", e); }
    }
}
