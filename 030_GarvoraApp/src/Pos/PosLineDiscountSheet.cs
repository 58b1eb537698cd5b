using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.App.Pos;

/// <summary>
/// <c>lineDiscount</c>: a discount in percent or an amount on one line of the ticket, or a line's discount taken off.
/// The rule is drafted as the check discount's (<see cref="PosCheckDiscount.Draft"/>, written by
/// <see cref="PosLineMore.Rule"/>, a manager's PIN where the role's cap asks for one) and set with its approval by
/// <see cref="Garvora.Pos.Controller.PosOrderController.SetLineCompAsync"/>: a line not yet sent carries it on the
/// ticket, a sent line's order has its items rewritten. The refusal is shown. Texts of
/// <see cref="PosFeatureCommandsTexts"/> and <see cref="PosSaleTexts"/>.
/// </summary>
internal sealed class PosLineDiscountSheet : PosPage
{
    private readonly PosFeatureCommandsTexts _t;
    private readonly PosSaleTexts _s;
    private readonly TextBox _value = new() { MinWidth = 100, Margin = new Thickness(4) };
    private string _type = PosCheckDiscount.Pct;
    private string? _line;
    private string? _note;
    private readonly PosPinPrompt _pin;

    public PosLineDiscountSheet(PosMode till) : base(till)
    {
        _t = PosFeatureCommandsTexts.ForLocale(till.Lang);
        _s = PosSaleTexts.ForLocale(till.Lang);
        _pin = new PosPinPrompt(till, Draw);
        Listen(till.Controller.Taking);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var page = PosViews.Column(_pin.Render(), PosViews.Text(_t.LineDiscount));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        page.Children.Add(PosViews.Text(_t.PickLine));
        foreach (var line in t.Lines.Concat(t.SentLines).Where(PosLineComp.Eligible))
            page.Children.Add(PosViews.Row([
                PosViews.Button($"{(_line == line.LineId ? "✓ " : "")}{line.Name}  {Till.Price(line.LineTotal)}", () => { _line = line.LineId; Draw(); }),
                line.LineDiscount is null ? PosViews.Text("") : PosViews.Button(_t.LineDiscountRemove, () => ApplyAsync(line, null), Till),
            ]));
        page.Children.Add(PosViews.Row([
            PosViews.Button((_type == PosCheckDiscount.Pct ? "✓ " : "") + _s.DiscountPercent, () => { _type = PosCheckDiscount.Pct; Draw(); }),
            PosViews.Button((_type == PosCheckDiscount.Amount ? "✓ " : "") + _s.DiscountAmount, () => { _type = PosCheckDiscount.Amount; Draw(); }),
            _value,
            PosViews.Button(_t.Apply, () => t.Lines.Concat(t.SentLines).FirstOrDefault(l => l.LineId == _line) is { } picked
                ? DraftAsync(picked) : Task.CompletedTask, Till, _line is not null),
        ]));
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private async Task DraftAsync(TicketLine line)
    {
        if (PosCheckDiscount.Draft(_type, _value.Text, null) is not { } draft) { _note = _s.DiscountTitle + ": " + _value.Text + "?"; Draw(); return; }
        ReceiptApproval? approval = null;
        if (PosLineMore.NeedsApproval(Till.Rights, draft, line.GrossTotal)
            && (approval = await Till.Ports.RequestApprovalAsync(ApprovalKind.Discount, PosLineMore.Detail(line.Name, draft, Till.Currency))) is null)
        {
            _note = "The PIN was not accepted.";
            Draw();
            return;
        }
        await ApplyAsync(line, PosLineMore.Rule(draft), approval);
    }

    /// <summary>The rule (null: none) on the line with its approver, by the controller: on the ticket for a line not
    /// yet sent, else on its order's items.</summary>
    private async Task ApplyAsync(TicketLine line, JsonObject? rule, ReceiptApproval? approval = null)
    {
        var r = await Till.Controller.SetLineCompAsync(line.LineId, rule, approval);
        _note = r.Ok ? null : r.Outcome switch
        {
            CompOutcome.Offline => "Needs a connection.",
            CompOutcome.Gone or CompOutcome.Nothing => _t.PickLine,
            _ => r.Detail ?? MoneyTexts.SaveError(Till.Text),
        };
        Draw();
    }
}
