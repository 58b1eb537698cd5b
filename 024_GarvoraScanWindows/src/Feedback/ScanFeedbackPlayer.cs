using System.IO;
using System.Media;
using Garvora.Scan.Feedback;

namespace Garvora.Scan.Windows.Feedback;

/// <summary>
/// WPF-Wiedergabe der Erfassungs-Rückmeldung: Ton über <see cref="SoundPlayer"/> aus dem
/// Speicher (gecacht je Abschlussklasse und Lautstärke), farbige Kante über <see cref="Flash"/>.
/// Einstellungen kommen aus <see cref="FeedbackSettings"/>.
/// </summary>
public sealed class ScanFeedbackPlayer
{
    /// <summary>
    /// Keyed by class and volume, so a new volume synthesizes fresh audio. Entries are never
    /// removed.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(ScanEventClass, int), byte[]> _cache = new();
    private SoundPlayer? _player;

    public FeedbackSettings Settings { get; set; } = new();

    public ScanFlashOverlay? Flash { get; set; }

    /// <summary>Spielt die Rückmeldung der Abschlussklasse.</summary>
    public void Play(ScanEventClass c)
    {
        var pattern = FeedbackPattern.ForClass(c);
        // The flash also runs when sound is off or the volume is 0.
        if (Settings.Flash) Flash?.Trigger(pattern.Severity, pattern.FlashMs);
        if (!Settings.Sound || Settings.Volume <= 0) return;
        try
        {
            if (!_cache.TryGetValue((c, Settings.Volume), out var wav))
            {
                _cache[(c, Settings.Volume)] = wav = ToneSynth.ForClass(c, Settings.Volume);
            }
            // The previous player is stopped and released, so a new tone cuts off the running one.
            _player?.Stop();
            _player?.Dispose();
            // A read-only stream over the cached bytes; the same array serves every play.
            _player = new SoundPlayer(new MemoryStream(wav, writable: false));
            _player.Play();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException)
        {
            // Tonausgabe ist Best-Effort: ein Fehler der Audioausgabe darf die Erfassung nicht stören.
        }
    }
}
