using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;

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
        _ => null,
    };
}
