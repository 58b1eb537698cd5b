/*
 * Lists the ticket's lines and lets each be comped with a reason or have its comp removed through
 * the controller. The sheet listens to the controller's taking state, so the list redraws whenever
 * the ticket changes. The till's PIN prompt answers with this sheet's password box, and the reason
 * box feeds both the comp rule and the approval detail. Every outcome, success or refusal, lands
 * in one text line through Say.
 */
using System.Windows;
using System.Windows.Controls;
using TicketLine = Garvora.Orders.Taking.TicketLine;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;

namespace Garvora.App.Pos;

/// <summary>
/// A ticket line put on the house or its comp taken off (<see cref="PosOrderController.SetLineCompAsync"/> with
/// <see cref="PosLineComp.Rule"/>): the line, a reason, and a manager's PIN where the role may not give 100 %
/// (<see cref="PosLineComp.NeedsApproval"/>). The refusal is shown.
/// </summary>
internal sealed class PosLineCompSheet : PosPage
{
    private readonly PosCompTexts _t = new();
    private readonly TextBox _reason = new() { MinWidth = 240, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 120, Margin = new Thickness(4) };
    private string? _result;

    public PosLineCompSheet(PosMode till) : base(till)
    {
        // The prompt returns the box's current text without showing any dialog, so the PIN must be
        // typed before pressing Comp.
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Listen(till.Controller.Taking);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var page = PosViews.Column(PosViews.Text(_t.Comp), PosViews.Row([PosViews.Text("Reason"), _reason]));
        // Read from the role's rights on each draw; the same value decides the PIN box and is
        // captured into each Comp button.
        var needsPin = PosLineComp.NeedsApproval(Till.Rights);
        if (needsPin) page.Children.Add(PosViews.Row([PosViews.Text("Manager's PIN"), _pin]));
        // Lines and SavedLines are joined and DistinctBy keeps the first of each LineId, so a line
        // present in both shows once with its Lines copy; companion lines never get a row.
        foreach (var line in t.Lines.Concat(t.SavedLines).DistinctBy(l => l.LineId).Where(l => !l.IsCompanion))
        {
            var comped = PosLineComp.IsComped(line);
            page.Children.Add(PosViews.Row([
                PosViews.Text($"{line.Name}  {line.LineTotal:0.00}  {PosLineComp.Mark(line)}"),
                comped
                    ? PosViews.Button("Remove", () => SetAsync(line, null, false), Till)
                    : PosViews.Button(_t.Comp, () => SetAsync(line, PosLineComp.Rule(_reason.Text), needsPin), Till, PosLineComp.Eligible(line)),
            ]));
        }
        page.Children.Add(PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }

    private async Task SetAsync(TicketLine line, System.Text.Json.Nodes.JsonObject? rule, bool needsPin)
    {
        ReceiptApproval? approval = null;
        // The approval is of the Discount kind, with the line name and reason as its detail.
        if (needsPin && (approval = await Till.Ports.RequestApprovalAsync(ApprovalKind.Discount, PosLineComp.Detail(line.Name, _reason.Text))) is null)
        {
            Say("The PIN was not accepted.");
            return;
        }
        var r = await Till.Controller.SetLineCompAsync(line.LineId, rule, approval);
        // A success shows the same name-and-reason detail, whether the comp was set or removed.
        Say(r.Ok ? PosLineComp.Detail(line.Name, _reason.Text) : r.Outcome switch
        {
            CompOutcome.Offline => "Needs a connection.",
            CompOutcome.Gone => "The line is no longer on the order.",
            _ => r.Detail ?? _t.SaveError,
        });
    }

    private void Say(string text)
    {
        _result = text;
        Draw();
    }
}
