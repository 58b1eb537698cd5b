using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The void question of <see cref="TakingVoidGate"/>: the lines it is about, the reason (the location's cancel
/// reasons as chips), waste or return where the policy offers the choice, and a manager's PIN where one is needed;
/// Confirm answers the gate, Cancel leaves the lines as they are.
/// </summary>
internal sealed class PosVoidSheet : PosPage
{
    private readonly VoidAsk _ask;
    private readonly TextBox _reason = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private VoidDisposition _disposition = VoidDisposition.Return;

    public PosVoidSheet(PosMode till, VoidAsk ask) : base(till)
    {
        _ask = ask;
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Draw();
    }

    protected override UIElement Render()
    {
        var loc = Till.Controller.Taking.Value.Location?.Id;
        var sheet = PosViews.Column(PosViews.Text("Void: " + string.Join(", ", _ask.Names)));
        sheet.Children.Add(PosViews.Row([PosViews.Text("Reason"), _reason]));
        sheet.Children.Add(PosViews.Row(TakingVoidGate.ReasonChips(Till.Settings.ReasonsOf(loc), null, Array.Empty<string>())
            .Select(r => (UIElement)PosViews.Button(r, () => _reason.Text = r))));
        if (_ask.Policy.WasteChoice)
            sheet.Children.Add(PosViews.Row(new[] { VoidDisposition.Return, VoidDisposition.Waste }.Select(d =>
                (UIElement)PosViews.Button((d == _disposition ? "✓ " : "") + d, () => { _disposition = d; Draw(); }))));
        if (_ask.NeedPin) sheet.Children.Add(PosViews.Row([PosViews.Text("Manager's PIN"), _pin]));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button("Confirm", () =>
            {
                if (!TakingVoidGate.CanConfirm(_ask.Policy, _reason.Text)) { Till.Ports.Flash("Give a reason."); return; }
                Till.VoidGate.Answer(TakingVoidGate.Compose(_ask.Policy, _reason.Text, _disposition));
                Till.Show(new PosTakingPage(Till));
            }),
            PosViews.Button("Cancel", () =>
            {
                Till.VoidGate.Ask.Value = null;
                Till.Show(new PosTakingPage(Till));
            }),
        ]));
        return sheet;
    }
}
