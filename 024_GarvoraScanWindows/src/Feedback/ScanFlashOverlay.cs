using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Garvora.Scan.Feedback;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Scan.Windows.Feedback;

/// <summary>
/// Farbige Kante: ein über dem Programmrahmen liegendes, nicht klickbares/nicht fokussierbares Overlay;
/// <see cref="Trigger"/> blendet es ein und über die angegebene Dauer wieder aus.
/// Die Farbe folgt dem <see cref="StatusTone"/> zur <see cref="FeedbackSeverity"/>.
/// </summary>
public sealed class ScanFlashOverlay : Border
{
    private readonly Border _fill;

    public ScanFlashOverlay()
    {
        _fill = new Border { Opacity = 0.28 };
        // Not hit-testable or focusable, so clicks and keyboard focus, which scan capture reads,
        // reach the UI underneath.
        IsHitTestVisible = false;
        Focusable = false;
        BorderThickness = new Thickness(10);
        // Invisible until Trigger is called.
        Opacity = 0;
        Child = _fill;
        this.TestId("tsd-scan-feedback");
    }

    /// <summary>Blendet die Kante der <see cref="FeedbackPattern.Severity"/> auf und wieder aus.</summary>
    public void Trigger(FeedbackSeverity severity, int durationMs)
    {
        // Farbe über den Ressourcen-Schlüssel des Status-Tons, damit Themenwechsel nachgezogen werden.
        var tone = severity switch
        {
            FeedbackSeverity.Success => StatusTone.Success,
            FeedbackSeverity.Warning => StatusTone.Warning,
            FeedbackSeverity.Error => StatusTone.Error,
            _ => StatusTone.Information,
        };
        // The key is the status-tone key plus ".Brush"; it must exist among the resources.
        var brushKey = StatusToneKeys.Of(tone) + ".Brush";
        SetResourceReference(BorderBrushProperty, brushKey);
        _fill.SetResourceReference(BackgroundProperty, brushKey);
        var animation = new DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(durationMs))
        { FillBehavior = FillBehavior.Stop };
        // FillBehavior.Stop drops the animated value at the end, which would reveal the base value
        // 1. Setting 0 here keeps the edge hidden.
        animation.Completed += (_, _) => Opacity = 0d;
        // BeginAnimation replaces a running flash, so each trigger restarts from full opacity.
        Opacity = 1d;
        BeginAnimation(OpacityProperty, animation);
    }
}
