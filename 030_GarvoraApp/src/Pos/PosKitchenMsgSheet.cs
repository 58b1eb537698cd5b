/*
 * Shows the open order's messages to the kitchen and sends new ones. The list is read once after
 * the first draw. A successful send appends the returned message locally and clears the box
 * instead of reading the list again, while a null result shows that it was not sent.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>The open order's messages to the kitchen (<see cref="Garvora.Pos.Controller.PosOrderController.KitchenMsgsAsync"/>)
/// and a new one sent (<see cref="Garvora.Pos.Controller.PosOrderController.SendKitchenMsgAsync"/>); a refused send says so.</summary>
internal sealed class PosKitchenMsgSheet : PosPage
{
    private readonly TextBox _text = new() { MinWidth = 280, Margin = new Thickness(4) };
    private IReadOnlyList<PosKitchenMsg> _msgs = [];
    private string? _result;

    public PosKitchenMsgSheet(PosMode till) : base(till)
    {
        Draw();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        _msgs = await Till.Controller.KitchenMsgsAsync();
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text("Messages to the kitchen"));
        foreach (var m in _msgs)
            page.Children.Add(PosViews.Text($"{m.At}  {m.ByName}  {m.Text}{(m.ReadAt is null ? "" : "  ✓")}"));
        page.Children.Add(PosViews.Detached(_text));
        page.Children.Add(PosViews.Row([
            PosViews.Button("Send", async () =>
            {
                var sent = await Till.Controller.SendKitchenMsgAsync(_text.Text);
                // A successful send also clears any earlier failure text.
                _result = sent is null ? "The message was not sent." : null;
                if (sent is not null)
                {
                    _text.Text = "";
                    _msgs = [.. _msgs, sent];
                }
                Draw();
            }, Till),
            PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))),
        ]));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }
}
