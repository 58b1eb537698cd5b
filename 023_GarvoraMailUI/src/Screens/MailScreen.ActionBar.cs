/*
 * Lays out a toolbar's children in one row and hides lower-priority ones when they do not fit.
 * Measuring decides which children overflow: it marks them with the read-only Overflowed flag and
 * collapses them, and it restores any child that fits again. Arranging then places the visible
 * children left to right, with Right children packed against the far edge. Widths are kept in a
 * per-child cache, so a child that was hidden can still be counted at its last width when deciding
 * whether it fits again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Garvora.Mail.UI.Screens;

/// Single-row toolbar that moves actions into an overflow menu when they don't
/// fit, instead of wrapping to a second row. Priority is an attached int per
/// child; higher values overflow first, children with no priority never overflow.
internal sealed class MailActionBar : Panel
{
    /// <summary>
    /// Attached priority; it is changed through SetPriority, and a change triggers a new measure of
    /// the parent bar.
    /// </summary>
    public static readonly DependencyProperty PriorityProperty =
        DependencyProperty.RegisterAttached("Priority", typeof(int), typeof(MailActionBar),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly DependencyProperty RightProperty =
        DependencyProperty.RegisterAttached("Right", typeof(bool), typeof(MailActionBar),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentArrange));
    /// <summary>
    /// Set only by MeasureOverride; no public setter exists, so callers can read it but not change
    /// it.
    /// </summary>
    public static readonly DependencyProperty OverflowedProperty =
        DependencyProperty.RegisterAttached("Overflowed", typeof(bool), typeof(MailActionBar),
            new PropertyMetadata(false));

    public static int GetPriority(DependencyObject d) => (int)d.GetValue(PriorityProperty);
    public static void SetPriority(DependencyObject d, int v) => d.SetValue(PriorityProperty, v);
    public static bool GetRight(DependencyObject d) => (bool)d.GetValue(RightProperty);
    public static void SetRight(DependencyObject d, bool v) => d.SetValue(RightProperty, v);
    public static bool GetOverflowed(DependencyObject d) => (bool)d.GetValue(OverflowedProperty);

    /// <summary>
    /// Yields the children that were collapsed for lack of room, in child order, for an overflow
    /// menu to show.
    /// </summary>
    public IEnumerable<UIElement> OverflowedChildren =>
        InternalChildren.OfType<UIElement>().Where(GetOverflowed);

    /// <summary>
    /// Last measured width for each child, kept while the child is collapsed so its width is still
    /// known.
    /// </summary>
    private readonly Dictionary<UIElement, double> _natural = [];

    /// Appends an action; priority 0 never overflows.
    public void Add(UIElement action, int priority = 0)
    {
        SetPriority(action, priority);
        Children.Add(action);
    }

    /// Removes every action and forgets the widths measured so far.
    public void Reset()
    {
        Children.Clear();
        _natural.Clear();
    }

    /// <summary>
    /// A child that the caller collapsed takes no part in layout, while a child this bar collapsed
    /// is still a candidate to come back.
    /// </summary>
    private static bool Takes(UIElement c) => c.Visibility != Visibility.Collapsed || GetOverflowed(c);

    protected override Size MeasureOverride(Size available)
    {
        var all = InternalChildren.OfType<UIElement>().Where(Takes).ToList();
        double height = 0;
        foreach (var c in all)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            // Infinite width gives each child's natural width, and that width is the basis for the
            // fit test.
            c.Measure(new Size(double.PositiveInfinity, available.Height));
            _natural[c] = c.DesiredSize.Width;
            height = Math.Max(height, c.DesiredSize.Height);
        }
        // An overflowed child that was never measured counts as 0 wide.
        double Natural(UIElement c) => _natural.TryGetValue(c, out double w) ? w : 0;
        double total = all.Sum(Natural);
        var overflow = new HashSet<UIElement>();
        if (!double.IsInfinity(available.Width))
        {
            // Highest priority first, and for equal priorities the later child first. With 300
            // available and widths 120/100/90 at priorities 0/1/2, the total is 310, so only the
            // 90-wide child goes and 220 then fits.
            foreach (var c in all.Where(c => GetPriority(c) > 0)
                                 .OrderByDescending(GetPriority).ThenByDescending(all.IndexOf))
            {
                if (total <= available.Width) break;
                overflow.Add(c);
                total -= Natural(c);
            }
        }
        foreach (var c in all)
        {
            bool gone = overflow.Contains(c);
            // Only children whose state changes are touched, which keeps measure from setting
            // visibility again and again.
            if (GetOverflowed(c) == gone) continue;
            c.SetValue(OverflowedProperty, gone);
            c.Visibility = gone ? Visibility.Collapsed : Visibility.Visible;
            if (!gone)
            {
                // A restored child was skipped in the first pass, so it needs measuring now before
                // arrange can use its DesiredSize.
                c.Measure(new Size(double.PositiveInfinity, available.Height));
                height = Math.Max(height, c.DesiredSize.Height);
            }
        }
        return new Size(double.IsInfinity(available.Width) ? total : Math.Min(total, available.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, rightEdge = finalSize.Width;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            double w = c.DesiredSize.Width;
            if (GetRight(c))
            {
                rightEdge -= w;
                c.Arrange(new Rect(Math.Max(x, rightEdge), 0, w, finalSize.Height));
            }
            else
            {
                c.Arrange(new Rect(x, 0, w, finalSize.Height));
                x += w;
            }
        }
        return finalSize;
    }
}
