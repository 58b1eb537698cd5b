/*
 * Writes the current new ticket's lines off stock instead of selling them. The sheet picks a
 * reason, a note and whether to print a slip. It takes a manager's PIN when the operator's rights
 * require approval, and the PIN box answers the till's AskPin port. Submit checks the ticket, gets
 * approval when needed and sends the request through the write-off client. Once the request is
 * accepted, it prints the slip if asked, starts a new ticket, flashes the outcome and returns to
 * taking.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The new ticket's items written off the stock instead of sold (<see cref="PosWriteoff"/> through
/// <see cref="PosWriteoffClient"/>): a reason, a note and whether the slip is printed, a manager's PIN where the operator's
/// role can't void (<see cref="PosWriteoff.NeedsApproval"/>), the operator at the till and the approver sent with it; once
/// the backend has queued the write-off its slip is printed where asked and the ticket starts anew. A refusal is shown.
/// </summary>
internal sealed class PosWriteoffSheet : PosPage
{
    private static readonly PosWriteoffBlankLabels Labels = new("Write-off", "Reason", "Employee", "Approved by", "Note", "Not a fiscal document");
    private readonly TextBox _note = new() { MinWidth = 280, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 120, Margin = new Thickness(4) };
    private string _reason = PosWriteoff.DefaultReason;
    private bool _print = true;
    private string? _result;

    public PosWriteoffSheet(PosMode till) : base(till)
    {
        // When the till asks for a PIN, the answer is whatever this sheet's box holds at that
        // moment.
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Draw();
    }

    protected override UIElement Render()
    {
        var items = PosWriteoff.Items(Till.Controller.Taking.Value.Lines);
        var page = PosViews.Column(PosViews.Text("Write off: " + PosWriteoff.Summary(items)));
        page.Children.Add(PosViews.Row(PosWriteoff.Reasons.Select(r =>
            (UIElement)PosViews.Button((r == _reason ? "✓ " : "") + r, () => { _reason = r; Draw(); }))));
        page.Children.Add(PosViews.Row([PosViews.Text(Labels.Note), _note]));
        page.Children.Add(PosViews.Button((_print ? "✓ " : "") + "Print the slip", () => { _print = !_print; Draw(); }));
        if (PosWriteoff.NeedsApproval(Till.Rights)) page.Children.Add(PosViews.Row([PosViews.Text("Manager's PIN"), _pin]));
        // Write off is disabled when there are no items or no write-off client, which is why
        // SubmitAsync can dereference Writeoffs afterwards.
        page.Children.Add(PosViews.Row([
            PosViews.Button("Write off", SubmitAsync, Till, items.Count > 0 && Till.Writeoffs is not null),
            PosViews.Button("Cancel", () => Till.Show(new PosTakingPage(Till))),
        ]));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }

    private async Task SubmitAsync()
    {
        var t = Till.Controller.Taking.Value;
        // The ticket is checked again at submit time. An existing order's lines are refused, and
        // so is an empty ticket.
        if (PosWriteoff.Block(t.TargetOrder is not null, t.Lines) is { } block)
        {
            Say(block == PosWriteoffBlock.Order ? "Only a new ticket's items are written off." : "Nothing on the ticket to write off.");
            return;
        }
        var items = PosWriteoff.Items(t.Lines);
        var id = PosWriteoff.NewId();
        var draft = new PosWriteoffDraft(_reason, _note.Text, _print);
        Garvora.Pos.Money.ReceiptApproval? approval = null;
        // Approval is requested only when the rights require it. A null answer stops here, before
        // anything is sent.
        if (PosWriteoff.NeedsApproval(Till.Rights) && (approval = await Till.Ports.RequestApprovalAsync(
                Garvora.Pos.Money.ApprovalKind.Void, Labels.Title + " · " + PosWriteoff.Summary(items))) is null)
        {
            Say("The PIN was not accepted.");
            return;
        }
        var op = Till.Controller.ActiveOperator.Value;
        // A missing owner id or location prefix is sent as an empty string. The operator's name
        // falls back to the signed-in user's name.
        var outcome = await Till.Writeoffs!.SubmitAsync(PosWriteoff.RequestBody(await Till.OwnerId(default) ?? "",
            Till.TillLocation?.S3Prefix ?? "", id, items, draft, op?.Ticket, op?.Name ?? Till.Me.Name, approval?.Ticket, approval?.ByName));
        // Only Forbidden and Failed stop here; any other outcome is treated as accepted.
        switch (outcome)
        {
            case PosWriteoffOutcome.Forbidden:
                Say("This account may not write off stock.");
                return;
            case PosWriteoffOutcome.Failed f:
                Say("The write-off was not accepted: " + (f.Code ?? "error"));
                return;
        }
        string? printed = null;
        // A print failure doesn't undo the write-off. Its reason replaces the success flash.
        if (draft.Print)
            printed = await Till.Slips.PrintAsync(Till.LocationId, PosWriteoff.Blank(Till.TillLocation?.DisplayName ?? "", id, items,
                    _reason, Labels, DateTime.Now.ToString("g", CultureInfo.CurrentCulture), draft.Note, op?.Name ?? Till.Me.Name, approval?.ByName),
                    PosWriteoff.BlankOpId(id), Till.PaperText) is Garvora.Orders.Bill.PrecheckOutcome.Failed pf
                    ? "The slip was not printed: " + pf.Reason : null;
        // The new ticket starts whether or not the slip printed.
        Till.Taking.NewTicket();
        Till.Ports.Flash(printed ?? "Written off: " + PosWriteoff.Summary(items));
        Till.Show(new PosTakingPage(Till));
    }

    private void Say(string text)
    {
        _result = text;
        Draw();
    }
}
