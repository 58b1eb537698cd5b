using System.Windows;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

/// <summary>
/// List with item-based virtualization for larger data sets: containers are recycled,
/// scrolling is per item and grouping stays virtualized.
/// </summary>
public class VirtualList : ListBox
{
    public VirtualList()
    {
        // Recycling reuses item containers, so per-item state set outside bindings can carry over
        // to other items.
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        // Scrolls by item, not pixel; this needs CanContentScroll true, or virtualization is lost.
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Item);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(this, true);
        ScrollViewer.SetCanContentScroll(this, true);
        // No horizontal scrolling, so stretched items always fit the list width.
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        // Item containers stretch over the full list width.
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Uses the implicit ListBox style of the theme.
        SetResourceReference(StyleProperty, typeof(ListBox));
    }
}
