using Garvora.Talk.Audio;

namespace Garvora.Talk.Speech;

/// <summary>
/// What the speech-to-text engine consumes before calling <see cref="SpeechService.TranscribeAsync"/>.
/// </summary>
public abstract record SpeechInput
{
    /// <summary>
    /// Shared instance for the device microphone; the record has no fields, so value equality
    /// treats every OwnMicInput as equal to this one.
    /// </summary>
    public static readonly SpeechInput OwnMic = new OwnMicInput();

    public sealed record OwnMicInput : SpeechInput;

    /// <summary>
    /// Caller-supplied PCM frames, consumed in place of the device microphone.
    /// </summary>
    public sealed record Frames(IAsyncEnumerable<PcmFrame> Source) : SpeechInput;
}

/// <summary>Everything the platform needs to run one recognition session.</summary>
public sealed record SpeechRequest(
    string Lang,
    SpeechInput Input,
    bool Partials,
    int EndpointSilenceMs = 400,
    int MaxUtteranceMs = 30000,
    int StartTimeoutMs = 8000);

/// <summary>One engine event on a <see cref="SpeechRequest"/>'s stream.</summary>
public abstract record SpeechEvent
{
    /// <summary>
    /// Single shared instance, since a listening event carries no data.
    /// </summary>
    public static readonly SpeechEvent Listening = new ListeningEvent();

    public sealed record ListeningEvent : SpeechEvent;

    /// <summary>
    /// Stable marks partial text that later partials should not revise.
    /// </summary>
    public sealed record Partial(string Text, bool Stable) : SpeechEvent;

    /// <summary>
    /// Clip is a byte array, so record equality compares it by reference, not by content.
    /// </summary>
    public sealed record Final(string Text, byte[] Clip, string Lang, string EngineId) : SpeechEvent;

    /// <summary>
    /// Recoverable tells the caller whether the session can go on after this error.
    /// </summary>
    public sealed record Error(string Code, bool Recoverable = false) : SpeechEvent;
}

/// <summary>One item on a <see cref="AudioService.SpeakQueueAsync"/> stream — play each
/// <see cref="ServerMp3"/> when present, else platform-native speech.</summary>
public sealed record SpeakItem(
    string Text,
    string Lang,
    string UtteranceId,
    byte[]? ServerMp3 = null);
