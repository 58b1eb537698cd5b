/*
 * Plays back the mp3 that the server already attached to each item rather than synthesizing
 * speech. It accepts every language and returns null when the item carries no mp3 bytes.
 */
using Garvora.Talk.Audio;

namespace Garvora.Talk.Speech;

/// <summary>服务端出口：服务端已经随每句话送来 mp3——直接读它。
/// 不做合成，只是服务端已经产出的音频的播放端。</summary>
public sealed class ServerMp3TtsEngine : ITtsEngine
{
    public string Id => "server-mp3";
    public EngineKind Kind => EngineKind.Cloud;
    public Task<bool> CanSpeakAsync(string lang) => Task.FromResult(true);
    public Task<TalkAudio?> SynthesizeAsync(SpeakItem item, CancellationToken ct = default)
    {
        var m = item.ServerMp3;
        return Task.FromResult<TalkAudio?>(m is { Length: > 0 } ? new TalkAudio(m, "audio/mpeg") : null);
    }
}
