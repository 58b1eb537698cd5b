/*
 * Lets the operator choose the whole bill or one guest's part, and a language where there is more
 * than one. It then prints the precheck through the till and shows the outcome. The choices live
 * in _guest and _lang, and every pick redraws.
 */
using System.Windows;

namespace Garvora.App.Pos;

/// <summary>The precheck for the whole bill or one guest's part of it, in the guest's language where the location
/// offers more than one (<see cref="Garvora.Pos.Controller.PosOrderController.GuestLangOptions"/>); the print's
/// refusal is shown.</summary>
internal sealed class PosPrecheckSheet : PosPage
{
    /// <summary>
    /// The value 0 means the whole bill, and values from 1 to the guest count mean one guest.
    /// </summary>
    private int _guest;
    private string? _lang;
    private string? _result;

    public PosPrecheckSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var guests = Till.Controller.Taking.Value.Guests ?? 0;
        var langs = Till.TillLocation is { } loc ? Till.Controller.GuestLangOptions(loc) : [];
        UIElement Pick(string text, bool on, Action pick) => PosViews.Button((on ? "✓ " : "") + text, () => { pick(); Draw(); });
        var page = PosViews.Column(PosViews.Text("Precheck"));
        // With 3 guests, for example, the row offers Whole bill and Guest 1 to Guest 3; with one
        // guest or none, there is no choice.
        if (guests > 1)
            page.Children.Add(PosViews.Row([
                Pick("Whole bill", _guest == 0, () => _guest = 0),
                .. Enumerable.Range(1, guests).Select(g => Pick("Guest " + g, _guest == g, () => _guest = g)),
            ]));
        if (langs.Count > 1)
            page.Children.Add(PosViews.Row(langs.Select(l => Pick(l, _lang == l, () => _lang = _lang == l ? null : l))));
        page.Children.Add(PosViews.Row([
            PosViews.Button("Print", async () =>
            {
                // PrintBillAsync yields a refusal text, or null when it printed.
                _result = await Till.PrintBillAsync(false, _lang, _guest) ?? "Printed.";
                Draw();
            }, Till),
            PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))),
        ]));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }
}
