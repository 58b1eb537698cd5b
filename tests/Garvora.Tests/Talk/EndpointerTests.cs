/*
 * Drives the server-clip speech engine with synthetic 16 kHz PCM frames. It checks where the
 * engine ends an utterance and how it reports a start with no speech. Noise stays within ±30, far
 * below the 8000-amplitude tone the test treats as voice.
 */
using Garvora.AudioDevice.Stub;
using Garvora.Talk.Audio;
using Garvora.Talk.Speech;

namespace Garvora.Tests.Talk;

public sealed class EndpointerTests
{
    private const int FrameSamples = 320; // 20 ms at 16 kHz

    private static short[] Noise(Random rng) =>
        [.. Enumerable.Range(0, FrameSamples).Select(_ => (short)rng.Next(-30, 31))];

    /// <summary>
    /// The sample index runs on across frames (frame × 320 + i), so the 440 Hz sine has no phase
    /// jump at frame borders.
    /// </summary>
    private static short[] Tone(int frame) =>
        [.. Enumerable.Range(0, FrameSamples).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * FrameSamples + i) / 16000.0)))];

    [Fact]
    public async Task SpeechIsCutFromTheFramesAfterTheEndSilence()
    {
        var rng = new Random(7);
        var pulled = 0;
        // 200 ms room noise, 600 ms of a voice-loud tone, then room noise for ever.
        async IAsyncEnumerable<PcmFrame> Frames()
        {
            for (var i = 0; ; i++)
            {
                // Counts the frames the engine actually pulled, which shows when it stopped
                // reading the endless stream.
                pulled++;
                yield return new PcmFrame(i is >= 10 and < 40 ? Tone(i) : Noise(rng), i * 20L);
                await Task.Yield();
            }
        }

        var engine = new ServerClipSpeechEngine(new AudioLoopStub());
        var events = new List<SpeechEvent>();
        await foreach (var e in engine.ListenAsync(new SpeechRequest("en", new SpeechInput.Frames(Frames()), Partials: false)))
            events.Add(e);

        Assert.Same(SpeechEvent.Listening, events[0]);
        var final = Assert.IsType<SpeechEvent.Final>(events[1]);
        // The request's 400 ms end silence is raised to 900 ms: 40 frames heard, then 45 silent ones.
        Assert.Equal(85, pulled);
        // The clip holds every pulled frame: 85 × 320 samples × 2 bytes = 54,400 bytes after a
        // 44-byte RIFF header, 54,444 bytes in all.
        Assert.Equal(44 + 85 * FrameSamples * 2, final.Clip.Length);
        Assert.Equal("RIFF"u8.ToArray(), final.Clip[..4]);
        Assert.Equal(2, events.Count);
    }

    [Fact]
    public async Task SilenceUntilTheStartTimeoutIsNoMatch()
    {
        var engine = new ServerClipSpeechEngine(new AudioLoopStub());
        var events = new List<SpeechEvent>();
        await foreach (var e in engine.ListenAsync(new SpeechRequest("en", SpeechInput.OwnMic, Partials: false, StartTimeoutMs: 1000)))
            events.Add(e);
        Assert.Equal(new SpeechEvent.Error("no_match", Recoverable: true), events[^1]);
    }
}
