using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of the hardware window and the hotel folio commands: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext HardwareFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunHardware(string id) => id switch
    {
        _ => null,
    };
}
