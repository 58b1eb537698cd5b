using System.Windows;

namespace Garvora.App.Pos;

/// <summary>The stock guard's question before a ticket becomes an order
/// (<see cref="Garvora.Pos.Service.StockReserve.PosStockReserveGuard.GuardAsync"/>): the reserved stock the sale would
/// take and where it is held, handed over (the buyer is the customer who reserved it) or not sold; its notice has
/// only the close. Either answer returns to the order.</summary>
internal sealed class PosReserveGuardSheet : PosPage
{
    private readonly string _title;
    private readonly string _text;
    private readonly string _yes;
    private readonly string? _no;
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PosReserveGuardSheet(PosMode till, string title, string text, string yes, string? no) : base(till)
    {
        (_title, _text, _yes, _no) = (title, text, yes, no);
        Draw();
    }

    /// <summary>True when the operator took the first answer.</summary>
    public Task<bool> Answer => _answer.Task;

    protected override UIElement Render()
    {
        var row = new List<UIElement> { PosViews.Button(_yes, () => Answered(true)) };
        if (_no is { } no) row.Add(PosViews.Button(no, () => Answered(false)));
        return PosViews.Column(PosViews.Text(_title), PosViews.Text(_text), PosViews.Row(row));
    }

    private void Answered(bool yes)
    {
        Till.Show(new PosTakingPage(Till));
        _answer.TrySetResult(yes);
    }
}
