using System.Windows;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.QuickMenu;

namespace Garvora.App.Pos;

/// <summary>
/// The quick menu's setup (<see cref="PosQuickMenuEditTexts"/>): a tab picked, the menu's dishes put on it or taken off
/// (<see cref="PosQuickMenuTabs.Toggle"/>, at most 24 a tab); Done writes the toggles over the location's quick menu as
/// stored (<see cref="PosQuickMenuWriter"/>) and tells the result.
/// </summary>
internal sealed class PosQuickMenuSheet : PosPage
{
    private readonly PosQuickMenuEditTexts _t;
    private readonly List<(int Tab, string ItemId)> _toggles = [];
    private int _tab;
    private string? _note;

    public PosQuickMenuSheet(PosMode till) : base(till)
    {
        _t = PosQuickMenuEditTexts.ForLocale(till.Locale);
        Draw();
    }

    /// <summary>The tabs as shown: the ones the till has, with the operator's toggles on them.</summary>
    private IReadOnlyList<IReadOnlyList<string>> Tabs(IReadOnlyList<IReadOnlyList<string>> stored) =>
        _toggles.Aggregate(PosQuickTileSave.Tabs(stored), (tabs, x) => PosQuickMenuTabs.Toggle(tabs, x.Tab, x.ItemId) ?? tabs);

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var tabs = Tabs(t.View.QuickMenuTabs);
        var sheet = PosViews.Column(PosViews.Text(_t.QmEditTitle));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        sheet.Children.Add(PosViews.Row(tabs.Select((_, i) =>
            (UIElement)PosViews.Button((i == _tab ? "✓ " : "") + $"{i + 1}", () => { _tab = i; Draw(); }))));
        foreach (var category in t.Categories)
        {
            sheet.Children.Add(PosViews.Text(category.Name));
            sheet.Children.Add(PosViews.Row(category.Items.Select(item => (UIElement)PosViews.Button(
                (_tab < tabs.Count && tabs[_tab].Contains(item.Id) ? "✓ " : "") + item.Name, () =>
                {
                    if (PosQuickMenuTabs.Toggle(tabs, _tab, item.Id) is null) _note = _t.QmMaxReached;
                    else
                    {
                        _toggles.Add((_tab, item.Id));
                        _note = null;
                    }
                    Draw();
                }))));
        }
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_t.ApDone, SaveAsync, Till, _toggles.Count > 0 && Till.QuickMenu is not null),
            PosViews.Button("Back to the order", () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private async Task SaveAsync()
    {
        var save = await Till.QuickMenu!.SaveAsync(await Till.SettingsKeyAsync(), Till.LocationId,
            (tabs, tiles) => new QuickMenuEdit(Tabs(tabs), tiles));
        if (save.Kind == QuickMenuSaveKind.Ok)
        {
            _toggles.Clear();
            Till.Show(new PosTakingPage(Till));
            return;
        }
        _note = save.Kind is QuickMenuSaveKind.Frozen or QuickMenuSaveKind.Denied or QuickMenuSaveKind.NoFile
            ? $"{_t.TileOrderSaveError} ({save.Kind})" : _t.TileOrderSaveError;
        Draw();
    }
}
