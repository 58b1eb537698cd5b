using Garvora.Scan.Feedback;

namespace Garvora.Pos.Scan;

/// <summary>
/// Проигрыватель тона исхода скана: собирает WAV по тоновому паттерну
/// через <see cref="ToneSynth"/>, кеширует его по паре (тон, громкость)
/// и отдаёт выдающей стороне. Включение звука и громкость берутся из
/// <see cref="FeedbackSettings"/>.
/// Бросок в выдающую сторону — проглочен: звук не рушит скан.
/// ПОТОКО-БЕЗОПАСЕН: кеш под замком.
/// </summary>
public sealed class ScanTonePlayer
{
    /// <summary>
    /// Used when there are no settings at all.
    /// </summary>
    public const int DefaultVolume = 90;
    public const int OkMs = 90;
    public const int ErrMs = 120;
    public const int ErrGapMs = 150;

    private Action<byte[]> _playWav;
    private Func<FeedbackSettings?>? _settings;

    /// <summary>
    /// Each distinct volume gets its own entry. Volumes above 100 are separate keys but clamp to
    /// the same sound.
    /// </summary>
    private readonly Dictionary<(ScanTone, int), byte[]> _cache = new();
    private readonly Lock _lock = new();

    public ScanTonePlayer(Action<byte[]> playWav, Func<FeedbackSettings?>? settings = null)
    {
        _playWav = playWav;
        _settings = settings;
    }

    /// <summary>
    /// Тоновый паттерн исхода: ok — один клик на 90 мс, отвержение
    /// — два сигнала по 120 мс.
    /// </summary>
    public static FeedbackPattern PatternOf(ScanTone tone) =>
        tone == ScanTone.Ok
            ? new FeedbackPattern(
                FeedbackSeverity.Ok,
                [(FeedbackTone.Click, OkMs)],
                140)
            : new FeedbackPattern(
                FeedbackSeverity.Error,
                [(FeedbackTone.Alert, ErrMs), (FeedbackTone.Alert, ErrMs)],
                30);

    /// <summary>Собранная нагрузка — делегат библиотеки.</summary>
    public static byte[] Wav(ScanTone tone, int volume) =>
        ToneSynth.Wav(
            PatternOf(tone).Steps(),
            System.Math.Clamp(volume, 0, 100) / 100.0,
            22050);

    /// <summary>
    /// Играет исход сканирования. Бросок в выдающую сторону — проглочен:
    /// звук не рушит скан.
    /// </summary>
    public void Play(ScanTone tone)
    {
        try
        {
            var fb = _settings?.Invoke();
            // Null settings play at DefaultVolume. Sound off or a volume of 0 or less plays
            // nothing.
            if (fb is not null && (!fb.Sound || fb.Volume <= 0))
            {
                return;
            }
            var volume = fb?.Volume ?? DefaultVolume;
            byte[]? bytes;
            // Only cache lookup and build are locked. Playback runs outside the lock, so a slow
            // device does not block other callers.
            lock (_lock)
            {
                if (!_cache.TryGetValue((tone, volume), out bytes))
                {
                    _cache[(tone, volume)] = bytes = Wav(tone, volume);
                }
            }
            _playWav(bytes);
        }
        catch (Exception)
        {
        }
    }
}
