using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hotel;

namespace Garvora.App.Pos;

/// <summary>The till's commands of the hardware window and the hotel folio commands: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private bool _terminalHeard;

    /// <summary>Folios where the location's business type keeps them, the ticket's tab, the till's terminal answering.</summary>
    private PosCommandContext HardwareFacts(PosCommandContext c, TakingUi t)
    {
        if (!_terminalHeard)
        {
            _terminalHeard = true;
            Listen(Till.TerminalReady);
            Listen(Till.PrintJobs);
        }
        var folios = BarPreauth.HasFolios(Till.TillLocation?.BusinessType);
        return c.With(RoomCharge.Facts.Folios, folios).With(BarPreauth.Facts.Folios, folios)
            .With(BarPreauth.Facts.Tab, t.FolioId is { Length: > 0 }).With(BarPreauth.Facts.Terminal, Till.TerminalReady.Value);
    }

    private Func<Task>? RunHardware(string id) => id switch
    {
        "hardware" or "settings.hardware" => () => Show(new PosHardwarePage(Till)),
        RoomCharge.CommandId => () => Show(new PosFolioSheet(Till, roomCharge: true)),
        BarPreauth.CommandId => () => Show(new PosFolioSheet(Till, roomCharge: false)),
        _ => null,
    };
}
