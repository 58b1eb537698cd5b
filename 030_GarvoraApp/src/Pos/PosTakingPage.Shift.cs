using System.Diagnostics;
using System.Globalization;
using Garvora.Core.Config;
using Garvora.Orders.Bill;
using Garvora.Pos.Catalog;
using Garvora.Pos.Hall;
using Garvora.Pos.Controller;
using Garvora.Pos.DaySummary;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money;
using Garvora.Pos.Money.TaxFree;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>The till's commands of A: shift, cash, staff and receipts: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    /// <summary>The facts of this batch's groups: the day summary's window is the location's today, the taking page is the
    /// order screen the lifecycle commands read, the tax-free sheet is available where the location's settings turn it on,
    /// and a manager can be called in the location's work chat, once a minute.</summary>
    private PosCommandContext ShiftFacts(PosCommandContext c, TakingUi t)
    {
        if (Till.TaxFree is null && Till.LocationId != "" && !_taxFreeAsked) _ = TaxFreeSettingsAsync();
        return c
            .With(DaySummaryCommands.Facts.Window, Till.LocationId != "")
            .With(PosLifecycleCommands.Facts.Screen)
            .With(PosTaxFree.Facts.Available, Till.TaxFree?.Enabled == true)
            .With(ManagerAssistCommands.Facts.Ready, Till.LocationId != "")
            .With(ManagerAssistCommands.Facts.Cooling, Till.Assist.CoolingDown);
    }

    private bool _taxFreeAsked;

    /// <summary>The location's tax-free settings read once for this page; the page is drawn again with them.</summary>
    private async Task TaxFreeSettingsAsync()
    {
        _taxFreeAsked = true;
        try { await Till.TaxFreeSettingsAsync(); }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        await Dispatcher.InvokeAsync(Draw);
    }

    private Func<Task>? RunShift(string id) => id switch
    {
        "cashIn" => () => Show(new PosCashSheet(Till, CashMovementType.PayIn)),
        "cashOut" => () => Show(new PosCashSheet(Till, CashMovementType.PayOut)),
        "cashDrop" => () => Show(new PosCashSheet(Till, CashMovementType.Drop)),
        "switchCashier" => () => Show(new PosOperatorSheet(Till)),
        "lockScreen" => () =>
        {
            Till.Lock();
            return Task.CompletedTask;
        },
        "staffTimeClock" => () => Clock(PosTimeClock.Route(HallPanelLogic.CanHallAdmin(Till.Me.Role, Till.Controller.ActiveOperator.Value?.Role),
            Till.Me.Sub != "", Till.Me.Role) ?? PosClockRoute.Self),
        "staffBreak" => () => Clock(PosClockRoute.Self),
        "tipsDeclare" => () => Show(new PosTipsSheet(Till)),
        "receiptsHistory" => () => Show(new PosReceiptsSheet(Till)),
        "lastReceipt" => () => Show(new PosReceiptsSheet(Till, lastOfShift: true)),
        "refundQuick" => () => Show(new PosRefundSheet(Till)),
        "receiptSend" or "giftReceipt" => () => Show(new PosReceiptsSheet(Till, lastOfShift: true)),
        "printReceipt" => PrintReceiptAsync,
        "returnNetwork" => () => Show(new PosNetworkReturnSheet(Till)),
        "taxFree" => () => Show(new PosTaxFreeSheet(Till)),
        "managerAssist" => () => Show(new PosAssistSheet(Till)),
        "daySummary" => () => Show(new PosDaySummarySheet(Till)),
        "fiscalDebts" => () => Show(new PosFiscalDebtsSheet(Till)),
        "riskHistory" => async () =>
        {
            if (await Till.Controller.RiskHistoryUrlAsync(SessionBrand.Shared.Current.AdminWebBase, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) is { } url)
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        },
        _ => null,
    };

    /// <summary>The ticket's order printed as its bill; without one, the open shift's last receipt printed as its copy.</summary>
    private async Task PrintReceiptAsync()
    {
        var ctl = Till.Controller;
        if (ctl.Taking.Value.TargetOrder is { } order)
        {
            Till.Ports.Flash(await ctl.TableBillAsync(order) is { } bill
                ? await Till.PrintSlipAsync(PrecheckDocument.Build(bill, Till.PaperText, DateTimeOffset.Now.ToString("g", CultureInfo.CurrentCulture)),
                    "bill_" + order.OrderId + "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "precheck")
                : "The order's bill could not be read.");
            return;
        }
        using var history = await ctl.OpenReceiptsHistoryAsync(Till.LocationId);
        Till.Ports.Flash(Till.OpenShift.Value is { } shift && history?.LastOfShift(shift.Id) is { } last
            ? await Till.PrintCopyAsync(last) : "No receipt in the open shift yet.");
    }

    /// <summary>The staff clock on its route: the day board lists the owner's employees, one's own shift oneself.</summary>
    private Task Clock(PosClockRoute route) => Show(new PosTimeClockSheet(Till, route, async ct => route == PosClockRoute.HallDay
        ? [.. (await Till.Employees(ct)).Select(e => new ClockPerson(e.Sub, e.Name, e.Role))]
        : [new ClockPerson(Till.Me.Sub, Till.Me.Name, Till.Me.Role)]));
}
