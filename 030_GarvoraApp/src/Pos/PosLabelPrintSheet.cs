/*
 * Prints labels for the current ticket's lines. The constructor picks every line and loads the
 * saved label settings; until they arrive, only the loading text and Cancel show. Render toggles
 * the picked lines and swaps the size by replacing _settings. PrintAsync reads the copies, finds
 * products for the picked lines, expands each into its copies, and prints them one by one while
 * counting failures. It then saves the settings and reports the counts.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Bill;
using Garvora.Pos.Money;
using Garvora.Pos.Service.LabelPrint;
using LabelSheet = Garvora.Pos.Service.LabelPrint.PosLabelSheet;

namespace Garvora.App.Pos;

/// <summary>
/// Labels for the ticket's items (<see cref="PosLabelPrintTexts"/>): the items picked, the label size and the copies;
/// each label is built (<see cref="PosLabelData.Build"/>) from the account's products (<see cref="PosLabelStore"/>,
/// the ticket's own name and price where a product is missing) and printed on the till's printer as a thermal label
/// (<see cref="LabelSheet.ThermalDocument"/>); the size and copies chosen are kept in the label settings.
/// </summary>
internal sealed class PosLabelPrintSheet : PosPage
{
    private readonly PosLabelPrintTexts _t;
    private readonly TextBox _copies = new() { MinWidth = 50, Margin = new Thickness(4) };
    /// <summary>
    /// Holds line ids; every line starts picked.
    /// </summary>
    private readonly HashSet<string> _picked;
    /// <summary>
    /// Null until loaded, and it stays null if the load throws.
    /// </summary>
    private PosLabelSettings? _settings;
    private string? _note;

    public PosLabelPrintSheet(PosMode till) : base(till)
    {
        _t = PosLabelPrintTexts.ForLocale(till.Locale);
        _picked = [.. till.Controller.Taking.Value.Lines.Select(l => l.LineId)];
        Draw();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _settings = (await Till.Labels.LoadAsync()).Settings;
            // The copies box takes the saved count once the settings are loaded.
            _copies.Text = _settings.Copies.ToString();
        }
        catch (Exception ex) { _note = ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        var sheet = PosViews.Column(PosViews.Text(_t.PrintLabels));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (_settings is not { } settings) sheet.Children.Add(PosViews.Text(_t.Loading));
        else
        {
            sheet.Children.Add(PosViews.Text(_t.Products));
            foreach (var line in Till.Controller.Taking.Value.Lines)
                sheet.Children.Add(PosViews.Button((_picked.Contains(line.LineId) ? "✓ " : "") + line.Name, () =>
                {
                    // Remove returns false for an id not present, so one call toggles the line.
                    if (!_picked.Remove(line.LineId)) _picked.Add(line.LineId);
                    Draw();
                }));
            sheet.Children.Add(PosViews.Text(_t.LabelSize));
            sheet.Children.Add(PosViews.Row(PosLabelPresets.Roll.Select(p => (UIElement)PosViews.Button(
                (settings.SizePreset == p.Id ? "✓ " : "") + p.Label, () =>
                {
                    // ChooseSize is given this draw's settings, and the result replaces _settings.
                    _settings = PosLabelSettingsRules.ChooseSize(settings, p.Id);
                    Draw();
                }))));
            sheet.Children.Add(PosViews.Row([PosViews.Text(_t.Copies), _copies]));
            // Print is disabled with nothing picked; it receives the settings of this draw,
            // including a chosen size.
            sheet.Children.Add(PosViews.Button(_t.PrintAction, () => PrintAsync(settings), Till, _picked.Count > 0));
        }
        sheet.Children.Add(PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    private async Task PrintAsync(PosLabelSettings settings)
    {
        // ClampInt gets the box text with the bounds 1 and 99, and the result replaces the copies
        // in these settings.
        settings = settings with { Copies = PosLabelSettingsRules.ClampInt(_copies.Text, 1, 99) };
        // Lines are read from the ticket as it is at print time and filtered by picked id.
        var lines = Till.Controller.Taking.Value.Lines.Where(l => _picked.Contains(l.LineId)).ToList();
        var known = await Till.Labels.TicketProductsAsync(lines.Select(l => (l.ItemId, l.Name)));
        // A product matches a line by its Id or MenuItemId. A line with no match gets a product
        // built from its own name and price. DistinctBy on Id makes two lines of one item print
        // once.
        var products = lines.Select(l => known.FirstOrDefault(p => p.Id == l.ItemId || p.MenuItemId == l.ItemId)
            ?? new LabelProduct { Id = l.ItemId, Name = l.Name, Price = l.ItemPrice, MenuItemId = l.ItemId }).DistinctBy(p => p.Id);
        var context = new PosLabelContext(Till.TillLocation?.Currency ?? "", Till.Locale);
        // Each product's label is paired with the copy count, and Expand spreads the pairs into
        // the flat list that is printed.
        var labels = LabelSheet.Expand(products.Select(p =>
            (PosLabelData.Build(new PosLabelInput(p), settings, context, DateTime.Today), settings.Copies)));
        // Eight hex characters of a new GUID name the batch; with the index, they give each print
        // its operation id.
        var batch = Guid.NewGuid().ToString("N")[..8];
        var failed = 0;
        // Labels print one at a time, and only a Failed outcome counts as a failure.
        for (var i = 0; i < labels.Count; i++)
            if (await Till.Slips.PrintAsync(Till.LocationId, LabelSheet.ThermalDocument(labels[i], settings), LabelSheet.OpId(batch, i),
                    Till.PaperText, intent: "label") is PrecheckOutcome.Failed) failed++;
        // The settings are saved after printing, whatever the print outcomes.
        var saved = await Till.Labels.SaveAsync(settings);
        // For example, six labels with one failure show 5 printed and then 1 with the failed text;
        // the save error is appended when saving was refused.
        _note = $"{_t.PrintedLabels}: {labels.Count - failed}" + (failed > 0 ? $" · {failed} {_t.Failed}" : "")
            + (saved ? "" : " · " + MoneyTexts.SaveError(Till.Text));
        Draw();
    }
}
