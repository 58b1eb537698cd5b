using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Controls;

namespace Garvora.UI.Navigation;

/// <summary>
/// The in-shell detail stack: shows the topmost <see cref="StackPage"/>; pushing a page covers the one
/// beneath it, going back reveals it again. Each page learns its stack and is told when it is shown and
/// when it is closed.
/// </summary>
public class PageStack : ContentControl
{
    private readonly List<StackPage> _pages = [];

    static PageStack() =>
        FocusableProperty.OverrideMetadata(typeof(PageStack), new FrameworkPropertyMetadata(false));

    /// <summary>The pages from the bottom up.</summary>
    public IReadOnlyList<StackPage> Pages => _pages;

    /// <summary>The page on top, or null for an empty stack.</summary>
    public StackPage? Current => _pages.Count > 0 ? _pages[^1] : null;

    public void Push(StackPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        page.Stack = this;
        _pages.Add(page);
        Show(page);
    }

    /// <summary>Closes the top page when it allows it; false when it refuses or nothing lies beneath.</summary>
    public bool GoBack()
    {
        if (_pages.Count < 2 || !_pages[^1].CanGoBack)
            return false;
        var top = _pages[^1];
        _pages.RemoveAt(_pages.Count - 1);
        top.Stack = null;
        top.OnClosed();
        Show(_pages[^1]);
        return true;
    }

    private void Show(StackPage page)
    {
        Content = page;
        page.OnShown();
    }
}
