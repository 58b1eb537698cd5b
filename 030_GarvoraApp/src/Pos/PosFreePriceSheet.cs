/*
 * Gives the till one sheet for two free-price commands, chosen by the constructor flag: adding an
 * open-amount line, or setting a picked line's price. Render draws the inputs from the location's
 * free-price settings, and the Add or Apply button runs AddAsync or PriceAsync. Each builds a gate
 * closure over the typed fields and hands it to ApprovedAsync, which may fetch a senior's approval
 * and ask the gate again. Only a verdict that passes is written through the controller and
 * recorded as a risk event, and Done puts every outcome on the sheet.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FreePrice;

namespace Garvora.App.Pos;

/// <summary>
/// The free price (<see cref="PosFreePrice"/>, the location's <c>posFreePrice</c> settings): an open-amount line
/// (amount, quantity, name) or a line's own price, with the reason the settings ask for; the gate's verdict is shown,
/// and where it asks for a senior's PIN the PIN typed here approves it. An added open amount and a changed price are
/// recorded as the location's risk events.
/// </summary>
internal sealed class PosFreePriceSheet : PosPage
{
    private readonly bool _openAmount;
    private readonly PosFreePriceTexts _texts = new();
    private readonly TextBox _amount = Box(), _qty = Box("1"), _name = Box(), _reason = Box();
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private string? _reasonCode;
    private string? _lineId;
    private string? _result;

    public PosFreePriceSheet(PosMode till, bool openAmount) : base(till)
    {
        _openAmount = openAmount;
        // The price override starts on the ticket's newest line; with no such line the id stays
        // null and Apply reports PickLine until a line is tapped.
        _lineId = PosLinePick.Newest(till.Controller.Taking.Value)?.LineId;
        // The PIN port answers any prompt with whatever is typed in this sheet's password box at
        // that moment, ignoring the prompt's argument.
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Listen(till.Controller.Taking);
        Draw();
    }

    private static TextBox Box(string text = "") => new() { Text = text, MinWidth = 120, Margin = new Thickness(4) };

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var settings = Till.Settings.FreePriceOf(t.Location?.Id);
        var sheet = PosViews.Column(PosViews.Text(_openAmount ? _texts.OpenAmount : _texts.PriceOverride));
        if (_openAmount)
        {
            sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.Amount), _amount, PosViews.Text(_texts.Qty), _qty]));
            sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.Name), _name]));
        }
        else
        {
            // Picking another line clears the last result so a message about the previous line is
            // not left showing.
            sheet.Children.Add(PosLinePick.Lines(t, _lineId, id => { _lineId = id; _result = null; Draw(); }));
            // The base price appears only while the picked line is still on the ticket.
            if (t.Lines.FirstOrDefault(l => l.LineId == _lineId) is { } line)
                sheet.Children.Add(PosViews.Text(PosFreePriceTexts.Fill(_texts.BasePrice, "price",
                    $"{PosFreePrice.BasePrice(PosLinePick.PriceState(line)):0.00}")));
            // The same amount box serves both modes: the open amount here, or the line's new
            // price.
            sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.NewPrice), _amount]));
        }
        // Reason buttons come from the settings; the chosen code gets a check mark, and only the
        // gate judges whether it fits.
        sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.Reason), .. settings.Reasons.Select(code =>
            (UIElement)PosViews.Button((_reasonCode == code ? "✓ " : "") + _texts.ReasonLabel(code), () => { _reasonCode = code; Draw(); }))]));
        sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.ReasonText), _reason]));
        sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.PinNote), _pin]));
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_openAmount ? _texts.Add : _texts.Apply, _openAmount ? AddAsync : PriceAsync, Till),
            PosViews.Button(_texts.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    /// <summary>The open-amount line through the gate; a PIN asked is checked and the gate asked again with it.</summary>
    private async Task AddAsync()
    {
        var ctl = Till.Controller;
        var t = ctl.Taking.Value;
        var settings = Till.Settings.FreePriceOf(t.Location?.Id);
        // The line id is taken once, before the gate, so the first evaluation and the one with an
        // approver judge the same line.
        var lineId = ctl.NewFreePriceLineId();
        // Gate rereads the boxes on each call; a quantity that does not parse as an integer is
        // passed as 0 and left for the gate to refuse.
        FreePriceVerdict Gate(FreePriceApprover? approver) => PosFreePrice.EvaluateOpenAmountAdd(settings, Operator(), ctl.FreePriceOrderState(),
            t.Location?.Country, PosFreePrice.TaxProfileOf(settings), new OpenAmountInput(lineId, PosFreePrice.ParseAmount(_amount.Text),
                int.TryParse(_qty.Text, out var q) ? q : 0, _name.Text, _reasonCode, _reason.Text, approver));
        var (verdict, approval) = await ApprovedAsync(Gate, ApprovalKind.Discount, _texts.OpenAmount);
        if (verdict is null) return;
        // If the controller refuses the line, its error or the paid-line refusal is shown and no
        // risk event is recorded.
        if (!ctl.AddOpenAmountLine(verdict, _name.Text, _reason.Text, PosFreePrice.TaxProfileOf(settings)))
        {
            Done(ctl.Taking.Value.Error ?? _texts.RefusalLinePaid);
            return;
        }
        // An empty name is recorded under the open-amount label instead.
        ctl.RecordFreePriceRisk(verdict, _name.Text is { Length: > 0 } n ? n : _texts.OpenAmount, approval!, _reason.Text);
        // The toast shows the totalPrice field of the verdict's line as it stands.
        Done(PosFreePriceTexts.Fill(_texts.AddedToast, "amount", $"{verdict.Line?["totalPrice"]}"));
    }

    /// <summary>The line's own price through the gate, then written to the line (and the live order).</summary>
    private async Task PriceAsync()
    {
        var ctl = Till.Controller;
        var t = ctl.Taking.Value;
        // A missing or removed line stops here with the pick-a-line message.
        if (t.Lines.FirstOrDefault(l => l.LineId == _lineId) is not { } line) { Done(_texts.PickLine); return; }
        var settings = Till.Settings.FreePriceOf(t.Location?.Id);
        FreePriceVerdict Gate(FreePriceApprover? approver) => PosFreePrice.EvaluatePriceOverrideSet(settings, Operator(), ctl.FreePriceOrderState(),
            PosLinePick.PriceState(line), new PriceOverrideInput(line.LineId, PosFreePrice.ParseAmount(_amount.Text), _reasonCode, _reason.Text, approver),
            DateTimeOffset.UtcNow.ToString("o"));
        var (verdict, approval) = await ApprovedAsync(Gate, ApprovalKind.Discount, $"{_texts.PriceOverride}: {line.Name}");
        if (verdict is null) return;
        var r = await ctl.SetLinePriceAsync(verdict, approval);
        // Both Done and Queued count as applied; any other outcome shows its detail, else the
        // outcome's name.
        if (r.Outcome is not (Garvora.Pos.Controller.CompOutcome.Done or Garvora.Pos.Controller.CompOutcome.Queued))
        {
            Done(r.Detail ?? r.Outcome.ToString());
            return;
        }
        ctl.RecordFreePriceRisk(verdict, line.Name, approval!, _reason.Text);
        Done(_texts.ChangedToast);
    }

    /// <summary>The gate's verdict; where it asks for a PIN, the senior's PIN approves it and the gate is asked again
    /// with them as approver. A refusal shows its text and gives no verdict.</summary>
    private async Task<(FreePriceVerdict? Verdict, ReceiptApproval? Approval)> ApprovedAsync(
        Func<FreePriceApprover?, FreePriceVerdict> gate, ApprovalKind kind, string detail)
    {
        // The first evaluation carries no approver.
        var verdict = gate(null);
        ReceiptApproval? approval = null;
        if (verdict.NeedsPin)
        {
            approval = await Till.Ports.RequestApprovalAsync(kind, detail);
            // A dismissed approval shows the PIN-required refusal, or the PIN note where that code
            // has no text.
            if (approval is null) { Done(_texts.RefusalText(PosFreePrice.Refusals.PinRequired) ?? _texts.PinNote); return (null, null); }
            // The approver's right to approve comes from their role's permissions; the gate can
            // still refuse on the second pass.
            verdict = gate(new FreePriceApprover(approval.BySub, PosPermissions.Of(approval.ByRole, null).CanApprove));
        }
        if (!verdict.Ok)
        {
            // A refusal code with no text is shown as the code itself.
            var text = _texts.RefusalText(verdict.Refusal ?? "") ?? verdict.Refusal ?? "";
            // The max placeholder takes the settings' MaxAmount: with MaxAmount 50, the
            // placeholder becomes 50.
            Done(PosFreePriceTexts.Fill(text, "max", $"{Till.Settings.FreePriceOf(Till.Controller.Taking.Value.Location?.Id).MaxAmount}"));
            return (null, null);
        }
        return (verdict, approval);
    }

    /// <summary>
    /// The operator judged is the active operator, else the signed-in user.
    /// </summary>
    private FreePriceOperator Operator() =>
        Till.Controller.FreePriceOperatorOf(Till.Rights, Till.Controller.ActiveOperator.Value?.Sub ?? Till.Me.Sub);

    private void Done(string text)
    {
        _result = text;
        Draw();
    }
}
