using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// An item by its code (<c>code</c>) on the on-screen number pad (<c>touchNumpad</c>): the digits typed or keyed,
/// × takes them as the quantity of the next item, Enter finds the item by its POS code
/// (<see cref="PosItemCode.Find"/>) and puts it on the ticket (its options sheet first where it has options).
/// </summary>
internal sealed class PosCodeSheet : PosPage
{
    private readonly TextBox _code = new() { MinWidth = 160, Margin = new Thickness(4) };
    private int _qty = 1;
    private string? _result;

    public PosCodeSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var sep = PosNumpad.DecimalSeparator(Till.Controller.Taking.Value.Location?.Country ?? "en");
        var sheet = PosViews.Column(PosViews.Row([PosViews.Text("Item code"), _code, PosViews.Text(_qty > 1 ? $"× {_qty}" : "")]));
        foreach (var row in PosNumpad.Rows)
            sheet.Children.Add(PosViews.Row(row.Select(k => (UIElement)PosViews.Button(PosNumpad.Label(k, sep), () => Key(k)))));
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(PosViews.Button("Back to the order", () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    private void Key(PosNumpadKey key)
    {
        switch (key)
        {
            case PosNumpadKey.Times:
                if (PosNumpad.BufferQty(_code.Text) is { } q) { _qty = q; _code.Text = ""; }
                else _result = "Type 1–999, then ×.";
                break;
            case PosNumpadKey.Enter:
                Add();
                break;
            default:
                _code.Text = PosNumpad.Edit(_code.Text, key, decimalAllowed: false, ".");
                break;
        }
        Draw();
    }

    private void Add()
    {
        var ctl = Till.Controller;
        var code = PosItemCode.Normalize(_code.Text);
        if (!PosItemCode.IsValid(code)) { _result = $"A code is 1–{PosItemCode.MaxLength} digits."; return; }
        if (PosItemCode.Find(ctl.Taking.Value.Categories, code) is not { } item) { _result = $"No item has the code {code}."; return; }
        if (item.VariantGroups.Count > 0 || item.Addons.Count > 0 || item.Modifiers.Count > 0)
        {
            ctl.OpenItemOptions(item);
            Till.Show(new PosTakingPage(Till));
            return;
        }
        ctl.AddLine(item, new Dictionary<string, string>(), [], _qty);
        _result = ctl.Taking.Value.Error ?? $"{_qty} × {item.Name} added";
        _qty = 1;
        _code.Text = "";
    }
}
