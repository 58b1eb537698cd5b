/*
 * Declares the hotel folio enums and IHoldBridge, which has async preauth, reconcile, capture and
 * void calls plus a query for preauth support. All of them take cancellation tokens that default
 * to none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Pos.Card;

namespace Garvora.Pos.Hotel;

public enum FolioSettleStatus { Done, Exceeds, CaptureFailed, ReceiptFailed }

public enum FolioStay { Free, Stay, Unknown }

public interface IHoldBridge
{
    Task<TerminalOutcome<TerminalChargeResult>> PreauthAsync(TerminalPreauthRequest req, CancellationToken ct = default);
    Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(string opId, string deviceId, CancellationToken ct = default);
    Task<TerminalOutcome<TerminalCaptureResult>> CaptureAsync(TerminalCaptureRequest req, CancellationToken ct = default);
    /// <summary>
    /// Takes deviceId, opId and transactionId in that order. ReconcileAsync above takes opId first,
    /// so match the parameter names at each call.
    /// </summary>
    Task<TerminalOutcome<TerminalVoidResult>> VoidAsync(string deviceId, string opId, string transactionId, CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows three answers: true, false or null.
    /// </summary>
    Task<bool?> PreauthSupportedAsync(string deviceId, CancellationToken ct = default);
}
