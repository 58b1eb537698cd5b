/*
 * Asks for approval of a kitchen-ticket reprint and, once it is granted, repeats the ticket to the
 * kitchen and returns to the taking page. The till's PIN prompt is pointed at this sheet's PIN
 * box, so the approval request reads what was typed there.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;

namespace Garvora.App.Pos;

/// <summary>The kitchen ticket repeated (<see cref="Garvora.Pos.Controller.PosOrderController.RepeatTicketToKitchenAsync"/>)
/// once a manager's PIN approves it, where the role's rights ask for one (<see cref="PosKitchenReprint.NeedsPin"/>).</summary>
internal sealed class PosReprintSheet : PosPage
{
    private readonly PosKitchenTexts _t = PosKitchenTexts.ForLocale("en");
    private readonly PasswordBox _pin = new() { MinWidth = 120, Margin = new Thickness(4) };

    public PosReprintSheet(PosMode till) : base(till)
    {
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Draw();
    }

    protected override UIElement Render() => PosViews.Column(PosViews.Text(_t.Reprint),
        PosViews.Row([PosViews.Text("Manager's PIN"), _pin]),
        PosViews.Row([
            PosViews.Button(_t.Reprint, async () =>
            {
                // A null approval means the PIN was refused; the sheet stays open so it can be
                // typed again.
                if (await Till.Ports.RequestApprovalAsync(ApprovalKind.Reprint, _t.Reprint) is null)
                {
                    Till.Ports.Flash("The PIN was not accepted.");
                    return;
                }
                await Till.RepeatToKitchenAsync();
                Till.Show(new PosTakingPage(Till));
            }, Till),
            PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))),
        ]));
}
