/*
 * Keeps a working list of sticky variant choices that starts from what the controller has armed.
 * Toggles change only this list; the controller changes only when Apply arms the list or Clear
 * disarms it. All three bottom buttons return to the taking page.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// Variant words pinned for the next item (<see cref="PosStickyVariant"/>): the menu's variants
/// (<see cref="Garvora.Pos.Controller.PosOrderController.StickyChoices"/>) and the operator's own word toggled, up to
/// three; Apply arms them (<see cref="Garvora.Pos.Controller.PosOrderController.ArmSticky"/>), Clear disarms.
/// </summary>
internal sealed class PosStickySheet : PosPage
{
    private readonly PosStickyVariantTexts _texts = new();
    private readonly TextBox _own = new() { MinWidth = 140, Margin = new Thickness(4) };
    private IReadOnlyList<PosStickyChoice> _picked;

    public PosStickySheet(PosMode till) : base(till)
    {
        // Starting from the armed list means reopening the sheet shows the current picks, already
        // ticked.
        _picked = till.Controller.Sticky.Value;
        Draw();
    }

    protected override UIElement Render()
    {
        var ctl = Till.Controller;
        var choices = ctl.StickyChoices();
        var sheet = PosViews.Column(PosViews.Text(_texts.Title), PosViews.Text(_texts.Body), PosViews.Text(_texts.Known));
        if (choices.Count == 0) sheet.Children.Add(PosViews.Text(_texts.None));
        // After the menu's choices come the picks that are not on the menu, matched by Key, so
        // custom words stay visible and can be toggled off. "✓ " marks a picked choice.
        sheet.Children.Add(PosViews.Row(choices.Concat(_picked.Where(p => choices.All(c => c.Key != p.Key))).Select(c =>
            (UIElement)PosViews.Button((_picked.Any(p => p.Key == c.Key) ? "✓ " : "") + c.Label, () => Toggle(c)))));
        sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.Custom), _own, PosViews.Button(_texts.CustomAdd, () =>
        {
            // Custom may return null; nothing is toggled then, and the box is emptied either way.
            if (PosStickyVariant.Custom(_own.Text) is { } own) Toggle(own);
            _own.Text = "";
        })]));
        // Clear disarms whatever _picked holds. Cancel leaves the controller as it was.
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_texts.Apply, () => { ctl.ArmSticky(_picked); Till.Show(new PosTakingPage(Till)); }),
            PosViews.Button(_texts.Clear, () => { ctl.ClearSticky(); Till.Show(new PosTakingPage(Till)); }),
            PosViews.Button(_texts.Cancel, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private void Toggle(PosStickyChoice choice)
    {
        // The toggled list replaces _picked, and the redraw updates the ticks.
        _picked = PosStickyVariant.Toggle(_picked, choice);
        Draw();
    }
}
