/*
 * Gives the taking page its service and settings commands. ServiceFacts sets facts on the command
 * context from the till's state, and RunService maps a command id to the action it runs. Most
 * actions open a sheet through Show; a few open admin web pages.
 */
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Service.School;
using Garvora.Pos.Service.StockReserve;
using Garvora.Pos.Service.StockTools;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Service.WebLinks;

namespace Garvora.App.Pos;

/// <summary>The till's commands of E: service features and the till's settings: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    /// <summary>The features' own state: the till's tracked slip printer (whose failures the queue shows), the
    /// service features joined, the ticket's last line for the network stock, the ad screens' change kept to hall
    /// admins, training running, the menu shown as tiles, a visit open.</summary>
    private PosCommandContext ServiceFacts(PosCommandContext c, TakingUi t) => c
        .With(PrintQueueCommand.Facts.On, Till.Slips is not null)
        .With(WebLinksCommand.Facts.On, Till.ServiceReady)
        .With(PosStockToolsCommand.Facts.On, Till.ServiceReady && Till.AdminWeb != "")
        .With(PosStockReserve.Facts.On, Till.ServiceReady)
        .With(PosStockReserve.Facts.SelectedLine, t.Lines.Count > 0)
        .With(PosLabelPrintCommand.Facts.On, Till.ServiceReady)
        .With(AdScreenCommand.Facts.On, Till.ServiceReady)
        .With(AdScreenCommand.Facts.Forbidden, !c.CanHallAdmin)
        .With(PosTrainingCommand.Facts.On, Till.Training.Active)
        .With(PosKeypadCommands.Facts.Screen, Till.ServiceReady)
        .With(PosArrangeCommands.Facts.Screen, Till.ServiceReady)
        .With(PosArrangeCommands.Facts.Tiles, t.View.CatalogView == PosLayout.Tiles && t.Categories.Count > 0)
        .With(PosAppointmentCheckout.Facts.Visit, Till.Controller.AppointmentVisit is not null);

    /// <summary>
    /// Ids not listed here give null. Stock reserve and network stock share one sheet, told apart
    /// by network. Web links get a hall-admin flag from the signed-in role and the active
    /// operator's role.
    /// </summary>
    private Func<Task>? RunService(string id) => id switch
    {
        PosQuickMenuTabs.CommandId => () => Show(new PosQuickMenuSheet(Till)),
        "arrange" => () => Show(new PosArrangeSheet(Till)),
        "keypad" => () => Show(new PosKeypadSheet(Till)),
        "designMode" => () => Show(new PosDesignPage(Till)),
        PrintQueueCommand.Id => () => Show(new PosPrintQueuePage(Till)),
        PosTrainingCommand.Id => () => Show(new PosTrainingSheet(Till)),
        WebLinksCommand.Id => () => Show(new PosWebLinksSheet(Till,
            HallPanelLogic.CanHallAdmin(Till.Me.Role, Till.Controller.ActiveOperator.Value?.Role))),
        AdScreenCommand.Id => () => Show(new PosAdScreenSheet(Till)),
        PosLabelPrintCommand.Id => () => Show(new PosLabelPrintSheet(Till)),
        PosStockReserve.StockReserveId => () => Show(new PosStockReserveSheet(Till)),
        PosStockReserve.NetworkStockId => () => Show(new PosStockReserveSheet(Till, network: true)),
        PosSchoolPay.CommandId => () => Show(new PosSchoolSheet(Till)),
        PosParcelHandover.CommandId => () => Web(PosParcelHandover.HandoverUrl(Till.AdminWeb, Till.Locale)),
        PosStockToolsCommand.Id => () => Web(PosStockTools.Url(Till.AdminWeb, Till.Locale)),
        PosAppointmentCheckout.CommandId => () => Show(new PosAppointmentSheet(Till)),
        PosAppointmentCheckout.BookVisitId => async () =>
        {
            // When no booking URL comes back, nothing opens.
            if (await Till.Controller.BookVisitUrlAsync(Till.AdminWeb, Till.Locale) is { } url) Till.OpenWeb(url);
        },
        _ => null,
    };

    /// <summary>
    /// Wraps the synchronous OpenWeb in a completed task, so web commands fit the same
    /// Func&lt;Task&gt; shape as the others.
    /// </summary>
    private Task Web(string url)
    {
        Till.OpenWeb(url);
        return Task.CompletedTask;
    }
}
