using Garvora.Pos.Catalog;
using Garvora.Pos.Hall;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>The till's commands of A: shift, cash, staff and receipts: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext ShiftFacts(PosCommandContext c, TakingUi t) => c;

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
        "staffTimeClock" => () => Show(new PosTimeClockSheet(Till,
            PosTimeClock.Route(HallPanelLogic.CanHallAdmin(Till.Me.Role, Till.Controller.ActiveOperator.Value?.Role), Till.Me.Sub != "", Till.Me.Role) ?? PosClockRoute.Self, People)),
        "staffBreak" => () => Show(new PosTimeClockSheet(Till, PosClockRoute.Self, People)),
        "tipsDeclare" => () => Show(new PosTipsSheet(Till)),
        "receiptsHistory" => () => Show(new PosReceiptsSheet(Till)),
        "lastReceipt" => () => Show(new PosReceiptsSheet(Till, lastOfShift: true)),
        "refundQuick" => () => Show(new PosRefundSheet(Till)),
        "receiptSend" => () => Show(new PosReceiptsSheet(Till, lastOfShift: true)),
        _ => null,
    };

    /// <summary>The people on the clock's roster: the signed-in person.</summary>
    private Task<IReadOnlyList<ClockPerson>> People(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<ClockPerson>>([new ClockPerson(Till.Me.Sub, Till.Me.Name, Till.Me.Role)]);
}
