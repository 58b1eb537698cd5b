/*
 * Issues a Tax Free document for one sale at this till's location. The constructor starts
 * LoadAsync without awaiting it; until settings arrive the page shows only the loading or error
 * text, and disabled settings show a notice instead of the form. The clerk types a receipt number,
 * and the sheet finds that receipt in the loaded list and runs PosTaxFree.Check on it. The check
 * either names why the sale is blocked or shows the tourist form. IssueAsync validates the form,
 * sends the issue, and reloads the receipts so the shown sale reflects the result, with _result
 * holding the single message at the bottom.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money.TaxFree;

namespace Garvora.App.Pos;

/// <summary>
/// A Tax Free sheet for a sale (<see cref="PosTaxFree"/>): the receipt picked by its number among the location's tax-free
/// receipts (<see cref="Garvora.Pos.Controller.PosOrderController.TaxFreeReceiptsAsync"/>), checked against the location's
/// settings (<see cref="PosTaxFreeSettingsRepository"/>), the tourist's passport and residence and the form number, issued
/// through <see cref="PosTaxFreeClient"/>, in <see cref="PosTaxFreeTexts"/>' words.
/// </summary>
internal sealed class PosTaxFreeSheet : PosPage
{
    private readonly PosTaxFreeTexts _t = PosTaxFreeTexts.ForCurrentCulture();
    private readonly TextBox _number = Box(80), _name = Box(200), _passport = Box(140), _passportCountry = Box(40),
        _residence = Box(40), _form = Box(140);
    /// <summary>
    /// The location's country, empty when unknown; it feeds the check, the document kind and the
    /// tourist validation.
    /// </summary>
    private readonly string _country;
    private IReadOnlyList<TaxFreeReceipt> _receipts = [];
    private TaxFreeSettings? _settings;
    private TaxFreeReceipt? _sale;
    /// <summary>
    /// Counts issue requests for the picked sale and feeds the operation id; it restarts at 0
    /// whenever a receipt is picked.
    /// </summary>
    private int _attempt;
    private string? _result;
    /// <summary>
    /// Kept after a load failure so later lookups report the failure instead of "not found".
    /// </summary>
    private string? _loadError;

    public PosTaxFreeSheet(PosMode till) : base(till)
    {
        _country = till.Ports.Location(till.LocationId).Country ?? "";
        _ = LoadAsync();
        Draw();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Settings load before receipts. If either call fails, both message fields carry the
            // exception text.
            _settings = await Till.TaxFreeSettingsAsync();
            _receipts = await Till.Controller.TaxFreeReceiptsAsync(Till.LocationId);
        }
        catch (Exception ex) { _result = _loadError = ex.Message; }
        // The redraw goes through the dispatcher so it runs on the page's UI thread whatever
        // thread the awaits resumed on.
        await Dispatcher.InvokeAsync(Draw);
    }

    private static TextBox Box(double width) => new() { MinWidth = width, Margin = new Thickness(4) };

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title));
        // Settings stay null until loaded, so this branch also covers a failed load.
        if (_settings is not { } settings)
        {
            page.Children.Add(PosViews.Text(_loadError ?? _t.Loading));
            return page;
        }
        if (!settings.Enabled)
        {
            page.Children.Add(PosViews.Text(_t.DisabledNoRights));
            return page;
        }
        page.Children.Add(PosViews.Row([PosViews.Text(_t.PickOther), _number, PosViews.Button("OK", () =>
        {
            // The trimmed text is compared with each receipt number in invariant culture, so "
            // 1024 " finds receipt 1024.
            _sale = _receipts.FirstOrDefault(r => r.Number.ToString(CultureInfo.InvariantCulture) == _number.Text.Trim());
            _attempt = 0;
            // A miss shows the load error when there was one and the not-found text otherwise; a
            // hit clears any earlier message.
            _result = _sale is null ? _loadError ?? _t.PickNotFound : null;
            Draw();
        })]));
        if (_sale is { } sale)
        {
            // The check runs on every render against the current receipts, so after an issue
            // reloads them the same sale can come out blocked.
            var check = PosTaxFree.Check(sale, _receipts, settings, _country);
            page.Children.Add(PosViews.Text(string.Format(CultureInfo.InvariantCulture, _t.ReceiptLine, sale.Number, sale.IssuedAt)));
            foreach (var line in check.Goods) page.Children.Add(PosViews.Text($"{line.Name}  {line.Qty:0.##}  {line.Total:0.00}  ({_t.ColVat} {line.Vat:0.00})"));
            page.Children.Add(PosViews.Text($"{_t.GoodsTotal}: {check.GoodsTotal:0.00} {sale.Currency} · {_t.VatTotal}: {check.VatTotal:0.00}"));
            // Any block code not listed falls back to the already-issued text.
            if (!check.Ok) page.Children.Add(PosViews.Text(check.Block switch
            {
                "not_sale" => _t.BlockNotSale, "pending" => _t.BlockPending, "no_lines" => _t.BlockNoLines,
                "below_min" => _t.BlockBelowMin, _ => _t.ErrorsAlreadyIssued,
            }));
            else
            {
                page.Children.Add(PosViews.Text(_t.TouristTitle));
                page.Children.Add(PosViews.Row([PosViews.Text(_t.TouristName), _name, PosViews.Text(_t.TouristPassport), _passport]));
                page.Children.Add(PosViews.Row([PosViews.Text(_t.PassportCountry), _passportCountry, PosViews.Text(_t.ResidenceCountry), _residence]));
                page.Children.Add(PosViews.Row([PosViews.Text(_t.FormNumber), _form, PosViews.Button(_t.IssueDocument, () => IssueAsync(sale, check, settings), Till)]));
            }
        }
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }

    private async Task IssueAsync(TaxFreeReceipt sale, TaxFreeCheck check, TaxFreeSettings settings)
    {
        var tourist = new TaxFreeTourist(_name.Text, _passport.Text, _passportCountry.Text,
            _residence.Text.Trim() is { Length: > 0 } home ? home : null);
        var kind = PosTaxFree.KindOf(settings, _country);
        var errors = PosTaxFree.Validate(tourist, kind, _country);
        var form = _form.Text.Trim() is { Length: > 0 } f ? f : null;
        // A form number is optional, but a typed one must pass FormNumberOk.
        if (errors.Count > 0 || (form is not null && !PosTaxFree.FormNumberOk(form)))
        {
            // Each distinct error kind is named once. The form hint is appended only when the
            // tourist fields passed, that is, when the form number alone failed.
            _result = string.Join(" ", errors.Values.Distinct().Select(e => e switch
            {
                "name" => _t.ErrName, "nameLatin" => _t.ErrNameLatin, "passport" => _t.ErrPassport, "eaeu" => _t.ErrEaeu, _ => _t.ErrCountry,
            }).Append(errors.Count == 0 ? _t.FormNumberHint : null).OfType<string>());
            Draw();
            return;
        }
        try
        {
            var mark = await Till.Controller.TaxFreeClient.IssueAsync(PosTaxFree.IssueBody(Till.LocationId, sale.Id,
                PosTaxFree.OpId(sale.Id, "issue", _attempt++), kind, settings.Operator, form, tourist, check));
            _result = string.Format(CultureInfo.InvariantCulture, _t.IssuedLine, mark.FormNumber, mark.PassportLast4);
            // After a successful issue the receipts are reloaded and the sale is found again by
            // id, so the sheet shows the sale's new state.
            _receipts = await Till.Controller.TaxFreeReceiptsAsync(Till.LocationId);
            _sale = _receipts.FirstOrDefault(r => r.Id == sale.Id);
        }
        catch (TaxFreeException e)
        {
            // Only TaxFreeException codes are mapped here; an unknown code gets the generic failed
            // text.
            _result = e.Code switch
            {
                "already_issued" => _t.ErrorsAlreadyIssued, "not_a_sale" => _t.ErrorsNotASale, "eaeu_passport" => _t.ErrorsEaeuPassport,
                "line_refunded" => _t.ErrorsLineRefunded, "goods_total_exceeds_receipt" => _t.ErrorsGoodsTotalExceedsReceipt,
                "receipt_not_found" => _t.ErrorsReceiptNotFound, "forbidden" => _t.ErrorsForbidden, _ => _t.ErrorsFailed,
            };
        }
        Draw();
    }
}
