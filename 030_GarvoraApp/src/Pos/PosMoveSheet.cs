/*
 * Drives the till's shared move-lines state: the sheet listens to it, draws a quantity picker per
 * line and the possible targets, and hands the selection to ConfirmAsync. In reseat mode every
 * line is filled as far as the selection allows before drawing and only free tables are offered,
 * so the whole bill goes to the new table. The MoveSelection field keeps per-line amounts and the
 * chosen target across redraws, and leaving the sheet dismisses the shared state.
 */
using System.Windows;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// Moving lines of the open bill (<see cref="TakingMoveLines"/>): each line's quantity to move with − and +, and
/// where — an open bill or a free table (a new bill there). Reseating (<c>reseat</c>) moves the whole bill to a free
/// table. The move's refusal shows on the sheet; done, it closes with the till's flash.
/// </summary>
internal sealed class PosMoveSheet : PosPage
{
    private readonly bool _tablesOnly;
    private readonly MoveSelection _selection = new();
    private readonly MoveLinesTexts _texts = MoveLinesTexts.From();

    public PosMoveSheet(PosMode till, bool tablesOnly) : base(till)
    {
        _tablesOnly = tablesOnly;
        Listen(till.MoveLines.State);
        Draw();
    }

    protected override UIElement Render()
    {
        var moves = Till.MoveLines;
        var sheet = PosViews.Column(PosViews.Text(_tablesOnly ? "Move the bill to another table" : _texts.Title));
        // The shared state is dismissed before leaving so it does not stay open behind the taking
        // page.
        var back = PosViews.Button(_texts.Cancel, () => { moves.Dismiss(); Till.Show(new PosTakingPage(Till)); });
        if (moves.State.Value is not { } ui)
        {
            // A null state gets an empty text when a move could be opened and the save notice when
            // it can't.
            sheet.Children.Add(PosViews.Text(moves.CanOpen ? "" : "Save the bill first: only a stored bill's lines move."));
            sheet.Children.Add(back);
            return sheet;
        }
        if (ui.Loading) return PosViews.Column(PosViews.Text("Loading the bill…"), back);
        if (_tablesOnly)
            foreach (var line in ui.Lines.Where(l => _selection.Of(l.LineId) == 0))
                while (_selection.CanInc(line)) _selection.Step(line, 1);
        else
        {
            sheet.Children.Add(PosViews.Text(_texts.Lines));
            foreach (var line in ui.Lines)
                sheet.Children.Add(PosViews.Row([
                    PosViews.Text($"{line.Name}{(line.Sent ? " (" + _texts.SentTag + ")" : "")}: {MoveSelection.Format(_selection.Of(line.LineId))} / {MoveSelection.Format(line.Quantity)}"),
                    PosViews.Button("−", () => { _selection.Step(line, -1); Draw(); }, _selection.CanDec(line)),
                    PosViews.Button("+", () => { _selection.Step(line, 1); Draw(); }, _selection.CanInc(line)),
                ]));
            sheet.Children.Add(PosViews.Text(_texts.OpenBills));
            sheet.Children.Add(PosViews.Row(ui.Targets.OpenBills.Select(b => Target(b, b.Label))));
        }
        sheet.Children.Add(PosViews.Text(_texts.FreeTables));
        sheet.Children.Add(PosViews.Row(ui.Targets.FreeTables.Select(t => Target(t, t.Name))));
        if (ui.Targets.OpenBills.Count + ui.Targets.FreeTables.Count == 0) sheet.Children.Add(PosViews.Text(_texts.NoTargets));
        if (ui.Error is { Length: > 0 } error) sheet.Children.Add(PosViews.Text(error));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_texts.Confirm, async () =>
            {
                // The button is enabled only while CanConfirm holds for the current state.
                await moves.ConfirmAsync(_selection.Refs, _selection.Target!);
                // A state that is null after confirming means the move is done; otherwise the
                // sheet stays and shows the state's error.
                if (moves.State.Value is null) Till.Show(new PosTakingPage(Till));
            }, Till, _selection.CanConfirm(ui)),
            back,
        ]));
        return sheet;
    }

    private UIElement Target(MoveTarget target, string label) =>
        PosViews.Button((_selection.Target == target ? "✓ " : "") + label, () => { _selection.Target = target; Draw(); });
}
