// Stand-in for the microphone and speakers behind IAudioLoop (on Windows: WindowsAudioLoop in 013),
// which can't be had here. The microphone hears the frames it is given, then silence, 20 ms a frame
// without real-time pacing; a played clip is kept in Played and counts as finished at once.
using System.Runtime.CompilerServices;
using Garvora.Talk.Audio;

namespace Garvora.AudioDevice.Stub;

public sealed class AudioLoopStub(IEnumerable<short[]>? heard = null) : IAudioLoop
{
    private const int FrameSamples = 320;
    private readonly List<(TalkAudio Audio, string Tag)> _played = [];

    public IReadOnlyList<(TalkAudio Audio, string Tag)> Played { get { lock (_played) return [.. _played]; } }

    public async IAsyncEnumerable<PcmFrame> CaptureAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        long ts = 0;
        foreach (var samples in (heard ?? []).Concat(Silence()))
        {
            ct.ThrowIfCancellationRequested();
            yield return new PcmFrame(samples, ts);
            ts += 20;
            await Task.Yield();
        }
    }

    private static IEnumerable<short[]> Silence()
    {
        while (true) yield return new short[FrameSamples];
    }

    public Task<PlaybackResult> PlayAsync(TalkAudio audio, string tag, CancellationToken ct = default)
    {
        lock (_played) _played.Add((audio, tag));
        return Task.FromResult(PlaybackResult.Done);
    }

    public void StopPlayback() { }

    public void Close() { }
}
