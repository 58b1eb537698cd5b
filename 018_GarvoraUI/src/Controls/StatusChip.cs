using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// Status chip — a semantic <see cref="StatusTone"/> states meaning by language
/// (text first, tone is a redundant cue under Differentiate Without Color).
/// </summary>
public class StatusChip : Control
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(StatusChip), new PropertyMetadata(""));

    /// <summary>Semantic role; drives the brushes via theme keys.</summary>
    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(StatusTone), typeof(StatusChip), new PropertyMetadata(
            StatusTone.Neutral, (d, _) => ((StatusChip)d).BindTone()));

    /// <summary>
    /// Brush for the band under the label — defaults to the <see cref="Tone"/>
    /// color. A brush set explicitly (binding/local value) wins.
    /// </summary>
    public static readonly DependencyProperty ToneBrushProperty = DependencyProperty.Register(
        nameof(ToneBrush), typeof(Brush), typeof(StatusChip));

    static StatusChip()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusChip),
            new FrameworkPropertyMetadata(typeof(StatusChip)));
        FocusableProperty.OverrideMetadata(typeof(StatusChip),
            new FrameworkPropertyMetadata(false));
    }

    public StatusChip()
    {
        // Binds the brush for the default Neutral tone, which raises no change callback of its
        // own.
        BindTone();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public StatusTone Tone
    {
        get => (StatusTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public Brush? ToneBrush
    {
        get => (Brush?)GetValue(ToneBrushProperty);
        set => SetValue(ToneBrushProperty, value);
    }

    private void BindTone()
    {
        // A locally set brush wins: tone changes then leave it alone. Only a brush value or a
        // binding counts, so a local null still lets the tone apply.
        if (ReadLocalValue(ToneBrushProperty) is Brush or BindingExpressionBase) return;
        // Resource reference so the chip follows theme switches, e.g. the tone key plus ".Brush".
        SetResourceReference(ToneBrushProperty, $"{StatusToneKeys.Of(Tone)}.Brush");
    }

    /// <summary>
    /// Name is the label text, so tone colour never carries meaning alone.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TextLikePeer(this, () => Label);
}
