using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of A: shift, cash, staff and receipts: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext ShiftFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunShift(string id) => id switch
    {
        _ => null,
    };
}
