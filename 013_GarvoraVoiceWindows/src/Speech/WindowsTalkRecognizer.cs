/*
 * Runs one Windows dictation pass for each ListenAsync call and turns it into a stream of speech
 * events. ListenAsync checks the language, then builds and configures a SpeechRecognizer. It
 * starts RecognizeAsync in the background while hypothesis callbacks feed an unbounded channel.
 * The iterator drains that channel as Partial events until a continuation on the recognition task
 * completes it. The tuple from RecognizeAsync then picks the one closing event: Error, a
 * recoverable no_match, or Final.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Garvora.Talk.Speech;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace Garvora.Voice.Windows.Speech;

/// <summary>The consultant's platform recognizer: Windows dictation of one utterance, with partials, in the
/// languages whose speech pack is installed (<see cref="WindowsSpeechEngine.DictationTag"/>).</summary>
public sealed class WindowsTalkRecognizer : ISpeechEngine
{
    /// <summary>
    /// Compared with an exception's HResult in RecognizeAsync, so that a refusal maps to the
    /// "permission" code just as UnauthorizedAccessException does.
    /// </summary>
    private const int AccessDenied = -2147024891;

    public string Id => "windows-dictation";
    public EngineKind Kind => EngineKind.Local;

    public Task<bool> SupportsAsync(string lang) => Task.FromResult(WindowsSpeechEngine.DictationTag(lang) is not null);

    public async IAsyncEnumerable<SpeechEvent> ListenAsync(SpeechRequest req, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // An unsupported language ends the stream with a single Error event before any recognizer
        // is created.
        if (WindowsSpeechEngine.DictationTag(req.Lang) is not { } tag)
        {
            yield return new SpeechEvent.Error("lang_unsupported");
            yield break;
        }
        using var rec = new SpeechRecognizer(new Language(tag));
        rec.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
        rec.Timeouts.InitialSilenceTimeout = TimeSpan.FromMilliseconds(req.StartTimeoutMs);
        rec.Timeouts.EndSilenceTimeout = TimeSpan.FromMilliseconds(req.EndpointSilenceMs);
        var partials = Channel.CreateUnbounded<string>();
        // Hypotheses are forwarded only when the request asks for partials; otherwise the channel
        // stays empty and the loop below only waits for it to complete.
        if (req.Partials) rec.HypothesisGenerated += (_, a) => partials.Writer.TryWrite(a.Hypothesis.Text);
        // Recognition starts before the first yield, so it is already running when the caller
        // receives Listening.
        var recognizing = RecognizeAsync(rec, ct);
        // Completing the channel once recognition ends, whether it succeeds, faults or is
        // cancelled, is what lets the await foreach below finish; without it the loop would not
        // end until ct is cancelled.
        _ = recognizing.ContinueWith(_ => partials.Writer.TryComplete(), TaskScheduler.Default);

        yield return SpeechEvent.Listening;
        await foreach (var text in partials.Reader.ReadAllAsync(ct))
            yield return new SpeechEvent.Partial(text, Stable: false);
        var (heard, error) = await recognizing;
        // An error code wins; a null error with blank text, as after a timeout or user cancel,
        // becomes a recoverable no_match.
        if (error is not null) yield return new SpeechEvent.Error(error);
        else if (string.IsNullOrWhiteSpace(heard)) yield return new SpeechEvent.Error("no_match", Recoverable: true);
        // Recognized on the device: text and no clip for the server to transcribe.
        else yield return new SpeechEvent.Final(heard, Clip: null!, req.Lang, Id);
    }

    /// <summary>The text heard, or the consultant's error code; both null when nothing was said.</summary>
    private static async Task<(string? Text, string? Error)> RecognizeAsync(SpeechRecognizer rec, CancellationToken ct)
    {
        try
        {
            var compiled = await rec.CompileConstraintsAsync().AsTask(ct);
            // A failed compile is reported as the generic stt code, and recognition is not
            // attempted.
            if (compiled.Status != SpeechRecognitionResultStatus.Success) return (null, "stt");
            var result = await rec.RecognizeAsync().AsTask(ct);
            // TimeoutExceeded and UserCanceled give (null, null), which ListenAsync reports as
            // no_match; NetworkFailure gives network, and every other non-success status gives
            // stt.
            return result.Status switch
            {
                SpeechRecognitionResultStatus.Success => (result.Text, null),
                SpeechRecognitionResultStatus.TimeoutExceeded or SpeechRecognitionResultStatus.UserCanceled => (null, null),
                SpeechRecognitionResultStatus.NetworkFailure => (null, "network"),
                _ => (null, "stt"),
            };
        }
        catch (Exception e) when (e.HResult == AccessDenied || e is UnauthorizedAccessException) { return (null, "permission"); }
    }
}
