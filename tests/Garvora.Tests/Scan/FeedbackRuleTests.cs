/*
 * Covers the scan feedback layer: FeedbackPattern maps each ScanEventClass to a severity, a flash
 * length and a sequence of tone and silence steps. ToneSynth renders those steps into a mono
 * 16-bit PCM WAV at a given volume and sample rate. FeedbackSettings loads and saves the sound,
 * volume and flash preferences as a JSON file, clamping volume and falling back to defaults when
 * the file is missing or unreadable.
 */
using Garvora.Scan.Feedback;

namespace Garvora.Tests.Scan;

/// <summary>The feedback stance the scan screens play: patterns, synthesised WAV and the settings file.</summary>
public class FeedbackRuleTests
{
    [Fact]
    public void Patterns_truncate_each_tone_and_put_gaps_only_between_tones()
    {
        var duplicate = FeedbackPattern.ForClass(ScanEventClass.Duplicate);
        Assert.Equal([35, 85], duplicate.Steps().Select(s => s.Ms));

        var overPlan = FeedbackPattern.ForClass(ScanEventClass.OverPlan);
        // Each step reports how many frequencies it plays and how long it lasts. The middle step
        // has none, so it is the silence between the two tones, and no silence follows the last
        // tone.
        Assert.Equal([(3, 120), (0, 140), (2, 35)], overPlan.Steps().Select(s => (s.Hz.Count, s.Ms)));

        Assert.Equal((FeedbackSeverity.Error, 900), FeedbackPattern.ForClass(ScanEventClass.Blocked) is var b ? (b.Severity, b.FlashMs) : default);
        Assert.Equal(450, FeedbackPattern.ForClass(ScanEventClass.Ok).FlashMs);
    }

    [Fact]
    public void Wav_is_mono_16_bit_pcm_of_the_pattern_length_at_the_asked_volume()
    {
        // At 8000 Hz, 100 ms of tone plus 50 ms of silence is 1200 samples, or 2400 bytes of
        // 16-bit data.
        var wav = ToneSynth.Wav([new([1000], 100), ToneStep.Silence(50)], 0.5, 8000);

        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The data length is read at offset 40 and the RIFF size at offset 4; the RIFF size must
        // equal 36 + data length, and the data must fill the file after its 44-byte header.
        var dataLen = BitConverter.ToInt32(wav, 40);
        Assert.Equal((1200 * 2, 36 + dataLen, wav.Length - 44), (dataLen, BitConverter.ToInt32(wav, 4), dataLen));
        var samples = Enumerable.Range(0, dataLen / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
        // At volume 0.5, the peak must stay at or below 0.5 × 0.9 × 32767 + 1 = 14746, while still
        // reaching at least 14000.
        Assert.InRange(samples.Max(s => Math.Abs((int)s)), 14000, (int)(0.5 * 0.9 * short.MaxValue) + 1);
        // From sample 800 onward, that is after 100 ms at 8000 Hz, every sample is exactly zero.
        Assert.All(samples[800..], s => Assert.Equal(0, s));
        Assert.Equal(0, samples[0]);
    }

    [Fact]
    public void Settings_round_trip_clamped_and_fall_back_to_defaults()
    {
        // The unique temp directory keeps runs apart, and the "sub" folder does not exist yet, so
        // Load meets a missing file and Save must create the folder.
        var dir = Path.Combine(Path.GetTempPath(), "garvora-scan-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "sub", FeedbackSettings.FileName);
        try
        {
            Assert.Equal(FeedbackSettings.Default, FeedbackSettings.Load(path));

            // A volume of 140 is saved and comes back clamped to 100.
            new FeedbackSettings { Sound = false, Volume = 140, Flash = false }.Save(path);
            Assert.Equal(new FeedbackSettings { Sound = false, Volume = 100, Flash = false }, FeedbackSettings.Load(path));

            // A file holding only Volume -5 loads with the volume clamped to 0.
            File.WriteAllText(path, "{\"Volume\": -5}");
            Assert.Equal(0, FeedbackSettings.Load(path).Volume);

            // Malformed JSON does not throw; Load returns a default-constructed instance instead.
            File.WriteAllText(path, "{ not json");
            Assert.Equal(new FeedbackSettings(), FeedbackSettings.Load(path));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
