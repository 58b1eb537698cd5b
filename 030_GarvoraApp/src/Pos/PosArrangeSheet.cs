/*
 * Lets the operator reorder menu tiles and top-level categories, saving each change. It listens to
 * the controller's taking state, so a data refresh redraws the sheet with the new order. Tiles
 * take two taps: the first picks a tile, and the second names the tile whose place it takes, and
 * only then is the order saved. A category swaps with its neighbour in one tap. After a successful
 * save the menu data is refreshed; a save kind other than success, or a failed refresh, becomes
 * the note.
 */
using System.Windows;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.Service.Keypad;

namespace Garvora.App.Pos;

/// <summary>
/// The menu's order on the till (<see cref="PosKeypadTexts"/>' arrange texts): a tile picked, then the tile whose place
/// it takes (<see cref="PosTileOrder.Move"/>), saved through <see cref="PosTileOrderWriter"/>; a category moved up or
/// down among the top-level ones, saved through <see cref="PosCategoryOrderWriter"/>. Each save's outcome is shown.
/// </summary>
internal sealed class PosArrangeSheet : PosPage
{
    private readonly PosKeypadTexts _t;
    private string? _picked;
    private string? _note;

    public PosArrangeSheet(PosMode till) : base(till)
    {
        _t = PosKeypadTexts.ForLocale(till.Locale);
        Listen(till.Controller.Taking);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var sheet = PosViews.Column(PosViews.Text(_t.ArrangeTiles));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (t.View.CatalogView != PosLayout.Tiles) sheet.Children.Add(PosViews.Text(_t.ArrangeTilesOnly));
        // Maps item id to name; items listed under several categories are grouped first, so
        // duplicates don't throw and the first name wins.
        var names = t.Categories.SelectMany(c => c.Items).GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First().Name);
        // Every tile id in its saved order; TapAsync gets this same list, so the move is computed
        // against the order the operator saw.
        var order = PosTileOrder.OrderedAll(t.Categories, t.View.TileOrder);
        if (_picked is { } picked) sheet.Children.Add(PosViews.Text(_t.ArrangePicked.Replace("{name}", names.GetValueOrDefault(picked, picked))));
        sheet.Children.Add(PosViews.Row(order.Select(id => (UIElement)PosViews.Button((_picked == id ? "✓ " : "") + names.GetValueOrDefault(id, id),
            () => TapAsync(order, id), Till))));

        // Ids shared by all arrow buttons of this draw; the first row's up and the last row's down
        // are disabled, which keeps from and to in range.
        var categories = t.Categories.Select(c => c.Id).ToList();
        foreach (var (c, i) in t.Categories.Select((c, i) => (c, i)))
            sheet.Children.Add(PosViews.Row([
                PosViews.Text(c.Name),
                PosViews.Button("↑", () => MoveCategoryAsync(categories, i, i - 1), Till, i > 0),
                PosViews.Button("↓", () => MoveCategoryAsync(categories, i, i + 1), Till, i < categories.Count - 1),
            ]));
        sheet.Children.Add(PosViews.Button(_t.Done, () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    private async Task TapAsync(IReadOnlyList<string> order, string id)
    {
        // With no pick yet, or when Move gives no new order for this pair, the tap only changes
        // the pick: the picked tile tapped again clears it, and any other tile becomes the pick.
        if (_picked is null || PosTileOrder.Move(order, _picked, id) is not { } next)
        {
            _picked = _picked == id ? null : id;
            Draw();
            return;
        }
        // The pick is cleared before saving, so no pick lingers whatever the save returns.
        _picked = null;
        var saved = await Till.Arrange.Tiles.SaveAsync(await Till.SettingsKeyAsync(), Till.LocationId, next);
        _note = saved.Kind == TileOrderSaveKind.Saved ? null : $"{saved.Kind}";
        if (saved.Kind == TileOrderSaveKind.Saved && !await Till.Controller.RefreshDataAsync()) _note = "The menu could not be loaded.";
        Draw();
    }

    private async Task MoveCategoryAsync(List<string> categories, int from, int to)
    {
        // Swaps on a copy so the list captured by the other buttons stays as drawn; e.g. [a,b,c]
        // with from 1 and to 0 sends [b,a,c] as the root order.
        var ids = categories.ToList();
        (ids[from], ids[to]) = (ids[to], ids[from]);
        var saved = await Till.Arrange.Categories.SaveAsync(await Till.SettingsKeyAsync(), Till.LocationId,
            [CategoryOrderChange.Set(PosCategoryOrder.Root, ids)]);
        _note = saved.Done ? null : $"{saved.Kind}";
        if (saved.Done && !await Till.Controller.RefreshDataAsync()) _note = "The menu could not be loaded.";
        Draw();
    }
}
