using System.Windows;

namespace Garvora.App.Pos;

/// <summary>A question the operator confirms before a ticket's command runs (discarding the ticket, repeating the
/// last round); Back returns to the order untouched.</summary>
internal sealed class PosConfirmSheet : PosPage
{
    private readonly string _text;
    private readonly Func<Task> _confirm;

    public PosConfirmSheet(PosMode till, string text, Func<Task> confirm) : base(till)
    {
        _text = text;
        _confirm = confirm;
        Draw();
    }

    protected override UIElement Render() => PosViews.Column(PosViews.Text(_text), PosViews.Row([
        PosViews.Button("Confirm", _confirm, Till),
        PosViews.Button("Back to the order", () => Till.Show(new PosTakingPage(Till))),
    ]));
}
