using System.Windows;

namespace Garvora.App.Pos;

/// <summary>The guest's language for the precheck (<see cref="Garvora.Pos.Controller.PosOrderController.GuestLangOptions"/>):
/// the bill printed with its second language.</summary>
internal sealed class PosPrecheckLangSheet : PosPage
{
    private string? _result;

    public PosPrecheckLangSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var loc = Till.TillLocation;
        var langs = loc is null ? [] : Till.Controller.GuestLangOptions(loc);
        var page = PosViews.Column(PosViews.Text("Print the precheck in"));
        page.Children.Add(PosViews.Row(langs.Select(lang => (UIElement)PosViews.Button(lang, async () =>
        {
            _result = await Till.PrintBillAsync(false, lang) ?? "Printed.";
            Draw();
        }, Till))));
        page.Children.Add(PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }
}
