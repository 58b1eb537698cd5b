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
        StrokeStartLineCap = PenLineCap.Round;
        StrokeEndLineCap = PenLineCap.Round;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _turn;
        // Turns only while shown, so a collapsed spinner costs no frames.
        IsVisibleChanged += (_, _) => _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? _spin : null);
    }

    protected override Geometry DefiningGeometry
    {
        get
        {
            var inset = StrokeThickness / 2;
            var radius = Math.Max(0, Math.Min(RenderSize.Width, RenderSize.Height) / 2 - inset);
            var center = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
            var figure = new PathFigure { StartPoint = new Point(center.X, center.Y - radius) };
            figure.Segments.Add(new ArcSegment(new Point(center.X - radius, center.Y), new Size(radius, radius),
                0, isLargeArc: true, SweepDirection.Clockwise, isStroked: true));
            var geometry = new PathGeometry { Figures = { figure } };
            geometry.Freeze();
            return geometry;
        }
    }

    /// <summary>Decorative: the surrounding control names the busy state.</summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
