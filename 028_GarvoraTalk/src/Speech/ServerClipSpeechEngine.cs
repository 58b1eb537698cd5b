/*
 * Takes frames from the request or from the device capture loop, passes each one to an
 * EnergyEndpointer and buffers it. When the utterance ends, the buffer becomes a 16 kHz WAV clip
 * in a Final event with no text. Before speech starts, only the last 15 frames are kept, so the
 * clip still holds the onset that the three-frame trigger detects late. Capture errors become an
 * Error event; a start timeout, an exhausted stream or a too-short clip yields a recoverable
 * no_match.
 */
using System.Runtime.CompilerServices;
using Garvora.Talk.Audio;
using Garvora.Voice;

namespace Garvora.Talk.Speech;

/// <summary>标准服务端 STT：能量端点切句 → WAV 片段，交由云端转写。</summary>
public sealed class ServerClipSpeechEngine : ISpeechEngine
{
    private readonly IAudioLoop _loop;
    public ServerClipSpeechEngine(IAudioLoop loop) => _loop = loop;
    public string Id => "server-clip";
    public EngineKind Kind => EngineKind.Cloud;
    public Task<bool> SupportsAsync(string lang) => Task.FromResult(true);

    private const int Rate = 16000, PrerollFrames = 15, MinSamples = 4800, MinEndSilenceMs = 900;

    public async IAsyncEnumerable<SpeechEvent> ListenAsync(SpeechRequest req,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        yield return SpeechEvent.Listening;

        // 注入口：请求自带波形切片流时用它，否则自取设备
        var frames = req.Input is SpeechInput.Frames f ? f.Source : _loop.CaptureAsync(ct);
        // End silence is raised to at least 900 ms whatever the request asks, so short pauses
        // inside a sentence don't cut the clip.
        var ep = new EnergyEndpointer(
            Math.Max(req.EndpointSilenceMs, MinEndSilenceMs), req.MaxUtteranceMs, req.StartTimeoutMs, 20);
        var buf = new List<short[]>();
        var verdict = EnergyEndpointer.Verdict.Waiting;
        string? deviceError = null;

        await using (var enumFrames = frames.GetAsyncEnumerator(ct))
        {
            for (; ; )
            {
                bool more;
                try {
                    more = await enumFrames.MoveNextAsync().ConfigureAwait(false);
                } catch (UnauthorizedAccessException) { deviceError = "permission"; break; }
                  catch (Exception e) when (e is InvalidOperationException or IOException) { deviceError = "audio"; break; }
                if (!more) break;

                verdict = ep.Push(enumFrames.Current.Samples);
                buf.Add(enumFrames.Current.Samples);
                // At 20 ms frames, the 15-frame pre-roll is 300 ms of audio before the trigger.
                if (!ep.SpeechStarted) while (buf.Count > PrerollFrames) buf.RemoveAt(0);
                if (verdict is not (EnergyEndpointer.Verdict.Speech or EnergyEndpointer.Verdict.Waiting)) break;
            }
        }

        if (deviceError != null) { yield return new SpeechEvent.Error(deviceError); yield break; }

        if (verdict is EnergyEndpointer.Verdict.Ended or EnergyEndpointer.Verdict.MaxLength)
        {
            var pcm = Concat(buf);
            // pcm has two bytes per sample, so 4800 samples is 0.3 s at 16 kHz.
            if (pcm.Length / 2 < MinSamples) { yield return new SpeechEvent.Error("no_match", Recoverable: true); yield break; }
            yield return new SpeechEvent.Final(null, WavClip.Wrap(pcm, Rate), req.Lang, Id);
        }
        else yield return new SpeechEvent.Error("no_match", Recoverable: true);
    }

    internal static byte[] Concat(IReadOnlyList<short[]> frames)
    {
        // Copies each frame's 16-bit samples back to back in the machine's byte order, with no
        // header.
        var bytes = new byte[frames.Sum(f => f.Length) * 2];
        var j = 0;
        foreach (var f in frames) { Buffer.BlockCopy(f, 0, bytes, j, f.Length * 2); j += f.Length * 2; }
        return bytes;
    }
}
