using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of E: service features and the till's settings: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext ServiceFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunService(string id) => id switch
    {
        _ => null,
    };
}
