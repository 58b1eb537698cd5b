using System.IO;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Print;
using Garvora.Print.Bridge;

namespace Garvora.App.Pos;

/// <summary>
/// The till's bridge kept current while it is open: the print queue's jobs (<see cref="PrintJobs"/>) read when the
/// till opens, after each slip the bridge takes and with each pairing; and on a pairing made or undone on the hardware
/// page, the card terminal chosen again (<see cref="Terminal"/> and the card flow over it) and whether it answers
/// (<see cref="TerminalReady"/>).
/// </summary>
internal sealed partial class PosMode
{
    private string _cardJournal = "";

    /// <summary>The card terminal of a pairing: the paired bridge's when one is paired, else the bridge on this PC.</summary>
    private BridgeTerminalClient TerminalOf(BridgeLink? link) => link is not null
        ? new LanTerminalClient(() => PairOf(_printSetup.State.Bridge))
        : new LoopbackTerminalClient();

    /// <summary>The card payments on the till's terminal, their charges journaled under the till's folder.</summary>
    private CardChargeFlow CardFlow(string journal)
    {
        _cardJournal = journal;
        return new CardChargeFlow(Terminal, new FileJournalStorage(journal),
            (req, opId, payment, tip) => _ = CardApprovedAsync(req, opId, payment, tip), CardDecided);
    }

    /// <summary>A slip on the paired bridge (or this PC's); the print queue is read again after it.</summary>
    private async Task<LanPrintOutcome> PrintOnBridgeAsync(JsonObject body, CancellationToken ct)
    {
        var outcome = await BridgeAsync(ct) is { } link && await _bridge.PostPrintAsync(link, body, ct) is BridgeHttpReply.Answered a
            ? LanPrintOutcome.FromHttp(a.Status, a.Body) : new LanPrintOutcome.Unreachable("bridge");
        _ = RefreshPrintJobsAsync();
        return outcome;
    }

    /// <summary>Reads the print queue now and again with each pairing, when the terminal is chosen again.</summary>
    private void FollowBridge()
    {
        LanLink.Changed += link =>
        {
            if ((link is null) != (Terminal is LoopbackTerminalClient))
            {
                Terminal = TerminalOf(link);
                Ports.Card = CardFlow(_cardJournal);
            }
            _ = CheckTerminalAsync();
            _ = RefreshPrintJobsAsync();
        };
        _ = RefreshPrintJobsAsync();
    }
}
