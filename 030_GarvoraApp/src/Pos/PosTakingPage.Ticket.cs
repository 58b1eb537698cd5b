using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The till's commands of B: editing the ticket and its items: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private PosCommandContext TicketFacts(PosCommandContext c, TakingUi t) => c;

    private Func<Task>? RunTicket(string id) => id switch
    {
        _ => null,
    };
}
