using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

/// <summary>
/// Automation peer for non-focusable text-element controls: an explicit AutomationName
/// wins, otherwise the element wording via the given delegate.
/// </summary>
internal sealed class TextLikePeer : FrameworkElementAutomationPeer
{
    private readonly Func<string> _name;

    public TextLikePeer(FrameworkElement owner, Func<string> name) : base(owner)
        => _name = name;

    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Text;

    protected override string GetClassNameCore()
        => Owner.GetType().Name;

    protected override string GetNameCore()
    {
        // A name set through AutomationProperties wins over the element wording.
        var explicit_ = base.GetNameCore();
        // A null from the delegate becomes an empty name, not a null.
        return explicit_ is { Length: > 0 } ? explicit_ : _name() ?? "";
    }
}
