/*
 * Declares speech recognition and text-to-speech engines, each with an id and a local or cloud
 * kind, and a router that picks one engine of each sort for a given language.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Talk.Audio;

namespace Garvora.Talk.Speech;

public enum EngineKind { Local, Cloud }

/// Speech recogniser.
public interface ISpeechEngine
{
    string Id { get; }
    EngineKind Kind { get; }
    Task<bool> SupportsAsync(string lang);
    IAsyncEnumerable<SpeechEvent> ListenAsync(SpeechRequest req, CancellationToken ct = default);
}

/// Turns a SpeakItem into a TalkAudio clip.
public interface ITtsEngine
{
    string Id { get; }
    EngineKind Kind { get; }
    Task<bool> CanSpeakAsync(string lang);
    /// <summary>
    /// The result may be null instead of a clip, so callers must check it before playback.
    /// </summary>
    Task<TalkAudio?> SynthesizeAsync(SpeakItem item, CancellationToken ct = default);
}

public enum SttRoute { Local, Cloud }

public interface IEngineRouter
{
    Task<ISpeechEngine> SttAsync(string lang);
    Task<ITtsEngine> TtsAsync(string lang);
    /// Which route the chosen STT maps to.
    Task<SttRoute> SttRouteAsync(string lang);
}
