using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Garvora.UI.Controls;

/// <summary>
/// Indeterminate progress ring: a three-quarter arc that turns while it is visible. <c>Stroke</c> defaults to
/// the brand brush; the ring fits the element's size.
/// </summary>
public class Spinner : Shape
{
    private readonly RotateTransform _turn = new();
    private readonly DoubleAnimation _spin = new(0, 360, new Duration(TimeSpan.FromSeconds(1)))
    {
        RepeatBehavior = RepeatBehavior.Forever,
    };

    public Spinner()
    {
        SetResourceReference(StrokeProperty, "Garvora.Brand.Brand.Brush");
        StrokeThickness = 2;
        Stretch = Stretch.Uniform;
        StrokeStartLineCap = PenLineCap.Round;
        StrokeEndLineCap = PenLineCap.Round;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _turn;
        // Turns only while shown, so a collapsed spinner costs no frames.
        IsVisibleChanged += (_, _) => _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? _spin : null);
    }

    /// <summary>
    /// A 270° arc from the top clockwise round to the left; it touches all four sides of its square, so
    /// <see cref="Stretch.Uniform"/> fits it to the element.
    /// </summary>
    private static readonly Geometry Arc = CreateArc();

    /// <summary>Frozen, so the one shared geometry may be used from any UI thread.</summary>
    private static Geometry CreateArc()
    {
        var arc = Geometry.Parse("M 10,0 A 10,10 0 1 1 0,10");
        if (!arc.IsFrozen)
            arc.Freeze();
        return arc;
    }

    protected override Geometry DefiningGeometry => Arc;

    /// <summary>Decorative: the surrounding control names the busy state.</summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
