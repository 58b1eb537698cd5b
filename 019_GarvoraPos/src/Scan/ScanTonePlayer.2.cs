/*
 * Plays the ok or fail tone for each Play call. It reads the feedback settings, returns silently
 * when sound is off, renders the WAV for the tone and volume once, caches it, and hands the bytes
 * to playWav. Any exception is swallowed, so sound never affects scan handling.
 */
using Garvora.Scan.Feedback;

namespace Garvora.Pos.Scan;

/// <summary>
/// Synthesises the two cash-register scan tones (ok = one short tone, fail = two short low tones)
/// and hands raw WAV bytes to the host's transport. WAVs are cached per tone and volume.
/// </summary>
public sealed class ScanTonePlayer(
    Action<byte[]> playWav, Func<FeedbackSettings?>? settings = null)
{
    private Action<byte[]> playWav = playWav;

    private Func<FeedbackSettings?>? settings = settings;

    public const int DefaultVolume = 90;
    public const int OkMs = 90;
    public const int ErrMs = 120;
    public const int ErrGapMs = 150;

    /// <summary>
    /// Keyed by tone and volume, so a volume change renders a new WAV; entries are never removed
    /// here.
    /// </summary>
    private readonly Dictionary<(ScanTone, int), byte[]> _cache = new();
    private readonly Lock _lock = new();

    /// <summary>
    /// Any tone other than Ok gets the two-step low failure pattern.
    /// </summary>
    public static FeedbackPattern PatternOf(ScanTone tone) => tone switch
    {
        ScanTone.Ok => new(
            FeedbackSeverity.Positive,
            [(FeedbackTone.Tone, OkMs)],
            LoopTonesMs: OkMs + 50),
        _ => new(
            FeedbackSeverity.Negative,
            [(FeedbackTone.Low, ErrMs),
             (FeedbackTone.Low, ErrMs)],
            LoopTonesMs: 30)
    };

    public static byte[] Wav(ScanTone tone, int volume) =>
        ToneSynth.Wav(PatternOf(tone).Steps(), Math.Clamp(volume, 0, 100) / 100.0,
            22050);

    public void Play(ScanTone tone)
    {
        try
        {
            var cfg = settings?.Invoke();
            // Null settings play at DefaultVolume; settings with Sound off or a volume of zero or
            // less play nothing.
            if (cfg is not null && (!cfg.Sound || cfg.Volume <= 0)) return;
            var volume = cfg?.Volume ?? DefaultVolume;
            byte[] wav;
            // The lock serialises cache access across threads, while playback below runs outside
            // it.
            lock (_lock)
            {
                if (!_cache.TryGetValue((tone, volume), out wav!))
                    _cache[(tone, volume)] = wav = Wav(tone, volume);
            }
            playWav(wav);
        }
        catch (Exception)
        {
            // sound is garnish — a render failure must never break the scan
        }
    }
}
