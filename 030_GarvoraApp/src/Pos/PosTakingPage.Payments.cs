using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of D: payments, tenders and stored value: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext PaymentsFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunPayments(string id) => id switch
    {
        _ => null,
    };
}
