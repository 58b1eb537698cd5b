using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The till's order writes with its shift ledger beside them: an order write the journal admits (online or not) that
/// carries <c>posPayment</c> is recorded in the <see cref="ShiftLedger"/> (<see cref="ShiftLedger.RecordPayment"/>),
/// so the shift's local reports, the offline close's Z among them, count its sales.
/// </summary>
internal sealed class PosLedgerSink(ISignalCommandSink inner, ShiftLedger ledger) : ISignalCommandSink
{
    public async Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
    {
        var result = await inner.SubmitAsync(command, ct);
        // The write stands once admitted; a ledger that cannot read its disk keeps its Fault, as the controller's own
        // ledger writes leave it.
        try { if (result.Success && command.Target is SignalTarget.Order order) ledger.RecordPayment(order.OrderId, command.Payload); }
        catch (ShiftLedgerException) { }
        return result;
    }
}
