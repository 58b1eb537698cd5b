using System.Globalization;
using System.Windows;
using Garvora.Pos.Service.FeatureCommands;

namespace Garvora.App.Pos;

/// <summary>
/// The sales whose fiscal receipt is still owed (the controller's sale sagas, <see cref="PosMode.SaleSagas"/>): each with
/// its order, phase and last refusal, and their receipts issued again through
/// <see cref="Garvora.Pos.Controller.PosOrderController.ResumeSalesAsync"/>, in <see cref="PosFeatureCommandsTexts"/>' words.
/// </summary>
internal sealed class PosFiscalDebtsSheet : PosPage
{
    private readonly PosFeatureCommandsTexts _t = PosFeatureCommandsTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private string? _result;

    public PosFiscalDebtsSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var sagas = Till.SaleSagas.All();
        var page = PosViews.Column(PosViews.Text(_t.FiscalDebts), PosViews.Text(sagas.Count == 0 ? _t.FiscalDebtsNone
            : PosFeatureCommandsTexts.Fill(_t.FiscalDebtsCount, "n", sagas.Count.ToString(CultureInfo.InvariantCulture))));
        foreach (var saga in sagas)
            page.Children.Add(PosViews.Text($"{saga.OrderId}  {saga.PaidAt}  {saga.Phase}" + (saga.LastCode is { } code ? $"  ({code})" : "")));
        page.Children.Add(PosViews.Button("Issue the receipts", async () =>
        {
            _result = $"{await Till.Controller.ResumeSalesAsync()} of {sagas.Count} issued.";
            Draw();
        }, Till, sagas.Count > 0));
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }
}
