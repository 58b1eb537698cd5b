using System.IO;
using System.Windows.Media.Animation;
using Garvora.Scan.Feedback;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Scan.Windows.Feedback;

/// <summary>
/// Evidential feedback as a player: one <see cref="ScanEventClass"/> → one tone and/or one
/// color flash. Desktop has no vibration, so the flash is the reliable carrier IN the
/// window — and it works even with the player muted.
/// </summary>
public sealed class ScanFeedbackPlayer
{
    /// <summary>Cached rendered tones per class+volume.</summary>
    private readonly Dictionary<(ScanEventClass, int), byte[]> _cache = new();
    private System.Media.SoundPlayer? _player;

    public ScanFeedbackPlayer(FeedbackSettings? settings = null, ScanFlashOverlay? flash = null)
    {
        Settings = settings ?? FeedbackSettings.Default;
        Flash = flash;
    }

    /// <summary>What the player does per event.</summary>
    public FeedbackSettings Settings { get; set; } = FeedbackSettings.Default;

    /// <summary>Optional in-window flash carrier (desktop's vibration analog).</summary>
    public ScanFlashOverlay? Flash { get; set; }

    /// <summary>Play one class. Sound failures are swallowed.</summary>
    public void Play(ScanEventClass c)
    {
        var pattern = FeedbackPattern.ForClass(c);
        // The flash fires before the sound checks, so it still shows when sound is off or the
        // volume is zero.
        if (Settings.Flash) Flash?.Trigger(pattern.Severity, pattern.FlashMs);
        if (!Settings.Sound || Settings.Volume <= 0) return;
        try
        {
            if (!_cache.TryGetValue((c, Settings.Volume), out var wav))
            {
                // Each class and volume pair is rendered once and reused after that.
                _cache[(c, Settings.Volume)] = wav = ToneSynth.ForClass(c, Settings.Volume);
            }
            // Stop-before-Play: rapid lane-barcode caller will queue down otherwise.
            _player?.Stop();
            _player?.Dispose();
            // The stream is read-only over the cached bytes, so playback cannot change the cache.
            _player = new System.Media.SoundPlayer(new MemoryStream(wav, writable: false));
            _player.Play(); // async — never blocks the form thread
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            // No audio device / error-mode terminals / format failures are EXPECTED —
            // the visual carrier does not depend on sound.
        }
    }
}

/// <summary>
/// In-window color flash: a click-through overlay that fades from a solid inset border
/// to transparent.
/// </summary>
public sealed class ScanFlashOverlay : System.Windows.Controls.Border
{
    private readonly System.Windows.Controls.Border _fill;

    public ScanFlashOverlay()
    {
        // The fill is tinted with the border colour at low opacity, so the inside shows a faint
        // wash beneath the solid edge.
        _fill = new System.Windows.Controls.Border { Opacity = 0.28 };
        IsHitTestVisible = false;            // never intercepts input
        Focusable = false;
        BorderThickness = new System.Windows.Thickness(10);
        Opacity = 0;
        Child = _fill;
        // The test id makes the overlay findable in UI tests.
        this.TestId("tsd-scan-feedback");
    }

    /// <summary>Trigger one flash; later calls interrupt the current one (fresh envelope).</summary>
    public void Trigger(FeedbackSeverity severity, int durationMs)
    {
        var tone = severity switch
        {
            FeedbackSeverity.Ok => StatusTone.Success,
            FeedbackSeverity.Info => StatusTone.Info,
            FeedbackSeverity.Warn => StatusTone.Warning,
            _ => StatusTone.Danger,
        };
        // Resource references follow theme changes; the key is the tone's key with ".Brush" added.
        var key = StatusToneKeys.Of(tone) + ".Brush";
        SetResourceReference(BorderBrushProperty, key);
        _fill.SetResourceReference(BackgroundProperty, key);
        var anim = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(durationMs))
        {
            FillBehavior = FillBehavior.Stop,
        };
        // Setting 0 on completion means that handing-back step leaves the overlay hidden.
        anim.Completed += (_, _) => Opacity = 0; // settle visually gone
        Opacity = 1.0;                            // show immediately…
        // A new BeginAnimation replaces any running one, so each trigger starts a fresh fade from
        // fully visible.
        BeginAnimation(OpacityProperty, anim);    // …and fade
    }
}
