/*
 * Offers the stored bill's merge options in two steps: a pick among open bills (pull one onto this
 * bill, or push this bill onto it) and free tables, then a confirmation text with confirm and back
 * buttons. The options are read from the controller on every draw, and _choice alone decides which
 * step shows. MergeAsync turns the choice into a bill merge or, for a table, a move of every line
 * with a positive quantity, and writes the outcome to the result line.
 */
using System.Windows;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// Merging the open bill with another (<see cref="BillMergePick"/>): take another open bill onto this one, move this
/// one onto another, or move it to a free table; the choice is confirmed with what moves, then run through
/// <see cref="Garvora.Pos.Controller.PosOrderController.MergeBillsAsync"/> or, for a table,
/// <see cref="Garvora.Pos.Controller.PosOrderController.MoveLinesAsync"/> with the bill's every line.
/// </summary>
internal sealed class PosMergeSheet : PosPage
{
    private readonly PosHallTimelineTexts _texts = new();
    private BillMergeChoice? _choice;
    private string? _result;

    public PosMergeSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var back = PosViews.Button(_texts.MergeCancel, () => Till.Show(new PosTakingPage(Till)));
        // Without a stored target order the sheet shows only the notice and the way back.
        if (Till.Controller.Taking.Value.TargetOrder is not { } current)
            return PosViews.Column(PosViews.Text("Save the bill first: only a stored bill merges."), back);
        var options = Till.Controller.MergeOptionsFor(current);
        var sheet = PosViews.Column(PosViews.Text($"{_texts.MergeTitle}: {options.CurrentLabel}"));
        if (_choice is { } choice)
        {
            // Amounts in the confirmation are formatted to two decimals.
            sheet.Children.Add(PosViews.Text(BillMergePick.ConfirmText(_texts, options, choice, a => a.ToString("0.00"))));
            sheet.Children.Add(PosViews.Row([PosViews.Button(_texts.MergeConfirmBtn, () => MergeAsync(options, choice), Till),
                PosViews.Button(_texts.MergeBack, () => { _choice = null; Draw(); })]));
        }
        else
        {
            sheet.Children.Add(PosViews.Text(_texts.MergeSectionOpenBills));
            if (options.Bills.Count == 0) sheet.Children.Add(PosViews.Text(_texts.MergeNoOpenBills));
            foreach (var bill in options.Bills)
                sheet.Children.Add(PosViews.Row([PosViews.Text($"{bill.Label}  {bill.Items} {_texts.MergeItemsSuffix}  {bill.Amount:0.00}"),
                    PosViews.Button(_texts.MergePull, () => Choose(new BillMergeChoice(BillMergeKind.Pull, bill))),
                    PosViews.Button(_texts.MergePush, () => Choose(new BillMergeChoice(BillMergeKind.Push, bill)))]));
            sheet.Children.Add(PosViews.Text(_texts.MergeSectionMoveTable));
            if (options.Tables.Count == 0) sheet.Children.Add(PosViews.Text(_texts.MergeNoFreeTables));
            sheet.Children.Add(PosViews.Row(options.Tables.Select(table =>
                (UIElement)PosViews.Button($"{_texts.MergeMove}: {table.Name}", () => Choose(new BillMergeChoice(BillMergeKind.Move, Table: table))))));
        }
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(back);
        return sheet;
    }

    private void Choose(BillMergeChoice choice)
    {
        _choice = choice;
        // Clearing the result keeps an earlier outcome from showing under a new choice.
        _result = null;
        Draw();
    }

    private async Task MergeAsync(BillMergeOptions options, BillMergeChoice choice)
    {
        var ctl = Till.Controller;
        MoveLinesOutcome outcome;
        // MergePair yields source, target and label for a bill choice; a table choice falls to the
        // next branch, and a choice that is neither returns without a change.
        if (BillMergePick.MergePair(options, choice) is var (source, target, label))
            outcome = await ctl.MergeBillsAsync(source, target, label);
        else if (choice.Table is { } table)
        {
            // The bill's lines are loaded fresh; a block turns into a Blocked outcome without
            // moving anything.
            var moving = await ctl.LoadMoveSourceAsync(options.Current);
            outcome = moving.Block is { } block ? new MoveLinesOutcome.Blocked(block)
                : await ctl.MoveLinesAsync(options.Current, [.. moving.Lines.Where(l => l.Quantity > 0).Select(l => new MoveRef(l.LineId, l.Quantity))],
                    new MoveTarget.Table(table.Id, table.Name));
        }
        else return;
        var texts = MoveLinesTexts.From();
        // Clearing the choice brings back the pick step with the outcome under it; a null error
        // text means the move succeeded.
        _choice = null;
        _result = texts.OutcomeError(outcome, "No access to this bill.") ?? texts.Done;
        Draw();
    }
}
