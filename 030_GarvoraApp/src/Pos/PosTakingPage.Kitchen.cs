using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of C: kitchen, hall and the order's lifecycle: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext KitchenFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunKitchen(string id) => id switch
    {
        _ => null,
    };
}
