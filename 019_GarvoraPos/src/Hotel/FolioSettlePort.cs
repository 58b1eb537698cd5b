using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Hotel;

/// <summary>Outcome of a receipt attempt (JS <c>printFolioReceipt</c>):
/// <paramref name="Pending"/> marks a queued receipt.</summary>
public sealed record FolioReceiptOutcome(bool Ok, string? ReceiptId = null, bool Pending = false);

/// <summary>
/// The dependencies of the settle/pay write (JS <c>SettleDeps</c>): the hold
/// bridge, the receipt, signal and hold-save callbacks, the clock, and the
/// shift, currency and hold device.
/// </summary>
public sealed record FolioSettleDeps(
    IHoldBridge Bridge,
    Func<FolioSettlePlan, CancellationToken, Task<FolioReceiptOutcome>> IssueReceipt,
    Func<JsonObject, CancellationToken, Task<SignalResult>> WriteSignal,
    Func<PosFolioHold, CancellationToken, Task> SaveHold,
    Func<DateTimeOffset> Now,
    string ShiftId,
    string Currency,
    string? HoldDeviceId = null);
