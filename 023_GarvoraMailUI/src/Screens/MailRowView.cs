using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Mail.UI.Core;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// <summary>
/// One row of the message list, drawn from its <see cref="MailRowModel"/> data context: sender,
/// flags and time, the subject with its tags, and the snippet as a third line. Density and the
/// third line are set once on the list and inherited by every row.
/// </summary>
internal sealed class MailRowView : Border
{
    public static readonly DependencyProperty DenseProperty = DependencyProperty.RegisterAttached("Dense", typeof(bool),
        typeof(MailRowView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, Redraw));
    public static readonly DependencyProperty ThirdLineProperty = DependencyProperty.RegisterAttached("ThirdLine", typeof(bool),
        typeof(MailRowView), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, Redraw));

    public static bool GetDense(DependencyObject d) => (bool)d.GetValue(DenseProperty);
    public static void SetDense(DependencyObject d, bool v) => d.SetValue(DenseProperty, v);
    public static bool GetThirdLine(DependencyObject d) => (bool)d.GetValue(ThirdLineProperty);
    public static void SetThirdLine(DependencyObject d, bool v) => d.SetValue(ThirdLineProperty, v);

    // Containers are recycled, so a row redraws whenever it is handed another message.
    public MailRowView() => DataContextChanged += (_, _) => Draw();

    private static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as MailRowView)?.Draw();

    private void Draw()
    {
        if (DataContext is not MailRowModel r)
        {
            Child = null;
            return;
        }
        var dense = GetDense(this);
        Padding = dense ? new Thickness(8, 2, 8, 2) : new Thickness(8, 6, 8, 6);
        var meta = MailUx.Row(MailUx.Caption(r.Time));
        if (r.HasAttachments) meta.Children.Insert(0, new GarvoraIcon { Glyph = MailUx.GlyphAttach, Margin = new Thickness(0, 0, 6, 0) });
        if (r.Starred) meta.Children.Insert(0, new GarvoraIcon { Glyph = MailUx.GlyphStarFilled, Margin = new Thickness(0, 0, 6, 0) });
        var head = new DockPanel();
        DockPanel.SetDock(meta, Dock.Right);
        head.Children.Add(meta);
        head.Children.Add(MailUx.Text(r.Who, bold: r.Unread));
        var lines = new StackPanel();
        lines.Children.Add(head);
        lines.Children.Add(MailUx.Text(r.Subject + (r.Tags.Count > 0 ? "  · " + string.Join(", ", r.Tags) : ""), bold: r.Unread));
        if (GetThirdLine(this) && !dense && r.Snippet.Length > 0) lines.Children.Add(MailUx.Caption(r.Snippet, muted: true));
        Child = lines;
        AutomationProperties.SetName(this, r.AccessibleName);
    }
}
