/*
 * Adds a UI Automation Invoke action to each row of a virtualized list. The list's automation peer
 * builds a row peer for every item, and that row peer reports itself as the Invoke provider. When
 * the row peer is invoked, the list's ItemInvoked event is raised on the dispatcher with the row's
 * data item.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// List whose rows expose the <c>Invoke</c> pattern; invoking a row raises
/// <see cref="ItemInvoked"/>.
internal sealed class MailRowList : VirtualList
{
    public event Action<object>? ItemInvoked;
    internal void RaiseInvoked(object item) => ItemInvoked?.Invoke(item);

    protected override AutomationPeer OnCreateAutomationPeer() => new ListPeer(this);

    private sealed class ListPeer(MailRowList owner) : ListBoxAutomationPeer(owner)
    {
        protected override ItemAutomationPeer CreateItemAutomationPeer(object item)
            => new RowPeer(item, this, owner);
    }

    private sealed class RowPeer(object item, ListPeer list, MailRowList owner)
        : ListBoxItemAutomationPeer(item, list), IInvokeProvider
    {
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        public void Invoke()
        {
            // A disabled row rejects invocation with the standard automation exception instead of
            // doing nothing.
            if (!IsEnabled()) throw new ElementNotEnabledException();
            var data = Item;
            // The item is read now, but the event is queued, so handlers run after the automation
            // call has returned.
            owner.Dispatcher.InvokeAsync(() => owner.RaiseInvoked(data));
        }
    }
}
