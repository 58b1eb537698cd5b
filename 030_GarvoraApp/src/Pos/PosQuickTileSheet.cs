/*
 * Picks a ticket line, a label and a tab, then saves that line as a quick-menu tile for the
 * location. The line starts as TargetLine's default and then follows the picker. SaveAsync builds
 * the tile and places it inside the writer's edit callback, against the tabs and tiles that the
 * writer supplies. The save result then becomes a message on the sheet.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.QuickMenu;

namespace Garvora.App.Pos;

/// <summary>
/// A ticket line saved as a quick-menu tile (<see cref="PosQuickTileSave"/>): the line, its label and the tab it goes
/// on; the location's <c>pos-settings.json</c> is rewritten through <see cref="PosQuickMenuWriter"/> and the result
/// (saved, replaced, the tab full, the menu at its limit, the file unwritable) shows on the sheet.
/// </summary>
internal sealed class PosQuickTileSheet : PosPage
{
    private readonly TextBox _label = new() { MinWidth = 160, Margin = new Thickness(4) };
    private string? _lineId;
    private int _tab;
    private string? _result;

    public PosQuickTileSheet(PosMode till) : base(till)
    {
        // With no preferred id, TargetLine chooses the starting line, and the sheet may open with
        // no line chosen.
        _lineId = PosQuickTileSave.TargetLine(till.Controller.Taking.Value.Lines, null)?.LineId;
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var tabs = PosQuickTileSave.Tabs(t.View.QuickMenuTabs);
        var sheet = PosViews.Column(PosViews.Text("Save the line as a quick tile"), PosLinePick.Lines(t, _lineId, id => { _lineId = id; Draw(); }),
            PosViews.Row([PosViews.Text("Label"), _label]),
            PosViews.Row(Enumerable.Range(0, Math.Max(1, tabs.Count)).Select(i =>
                (UIElement)PosViews.Button((i == _tab ? "✓ " : "") + $"Tab {i + 1}", () => { _tab = i; Draw(); }))));
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        // Save is disabled without a quick-menu writer, which is what the null-forgiving use in
        // SaveAsync relies on.
        sheet.Children.Add(PosViews.Row([PosViews.Button("Save", SaveAsync, Till, Till.QuickMenu is not null),
            PosViews.Button("Back to the order", () => Till.Show(new PosTakingPage(Till)))]));
        return sheet;
    }

    private async Task SaveAsync()
    {
        var t = Till.Controller.Taking.Value;
        var line = PosQuickTileSave.TargetLine(t.Lines, _lineId);
        // A line block, a missing line or a missing location stops the save. A weighed line gets
        // its own message; every other case asks for an item.
        if (PosQuickTileSave.LineBlock(line) is not PosQuickTileLineBlock.None || line is null || t.Location is not { } loc)
        {
            Done(line?.SoldByWeight == true ? "A weighed line can't be a tile." : "Add an item to the ticket first.");
            return;
        }
        var label = _label.Text;
        // The category is the first one that holds the line's item, or null when none does.
        var category = t.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == line.ItemId))?.Id;
        // The label's translations are derived from the label, the location's language, the line's
        // name and the menu item's name, which is empty when the item is not found.
        var tile = PosQuickTileSave.FromLine(line, category, label, PosQuickTileSave.LabelTranslations(label, loc.Language,
            [line.Name, Till.Controller.MenuItem(line.ItemId)?.Name ?? ""]), null, DateTimeOffset.UtcNow)!;
        // The owner id, or an empty string when unknown, picks the settings path.
        var owner = await Till.OwnerId(CancellationToken.None) ?? "";
        var save = await Till.QuickMenu!.SaveAsync(PosViewSettingsRepository.LocationPath(owner, loc.Id), loc.Id, (tabs, tiles) =>
        {
            // No tabs become one empty tab, so that tab 0 exists, and missing tiles become None. A
            // placement that fails passes its reason back as the refusal.
            var placed = PosQuickTileSave.Place(tabs.Count == 0 ? [[]] : tabs, tiles ?? PosQuickTiles.None, _tab, tile);
            return new QuickMenuEdit([.. placed.Tabs.Select(r => (IReadOnlyList<string>)[.. r.OfType<string>()])], placed.Tiles,
                placed.Ok ? null : placed.Reason, placed);
        });
        Done(save.Kind switch
        {
            QuickMenuSaveKind.Ok => save.Placed?.Replaced == true ? "The tile was updated." : "Saved as a quick tile.",
            QuickMenuSaveKind.Refused => save.Refused == PosQuickTileSaveResult.Full ? "This tab is full." : "The quick menu holds its maximum of tiles.",
            QuickMenuSaveKind.NoFile => "This location has no till settings yet.",
            QuickMenuSaveKind.Offline => "No connection — try again.",
            _ => $"Not saved ({save.Kind}).",
        });
    }

    private void Done(string text)
    {
        _result = text;
        Draw();
    }
}
