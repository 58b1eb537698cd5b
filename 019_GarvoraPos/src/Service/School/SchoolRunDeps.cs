using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
namespace Garvora.Pos.Service.School;

/// <summary>
/// Three capability flags. Each is true only when the status block carries a JSON true for it, so
/// any doubt reads as unsupported.
/// </summary>
public sealed record SchoolFiscalCaps(
    bool SubjectSign, bool PaymentMethodSign, bool ExplicitRefund)
{
    /// <summary>
    /// The panel's advertised fiscal capabilities read off the adapter
    /// <c>/status</c> envelope (<c>capabilities.subjectSign</c> / <c>paymentMethodSign</c> /
    /// <c>explicitRefund</c>). An envelope WITHOUT the block yields null; a
    /// capability that is missing or not a boolean reads as <c>false</c>.
    /// </summary>
    public static SchoolFiscalCaps? Of(JsonNode? status)
    {
        // A status that is not an object, or a capabilities entry that is not an object, leaves
        // caps null and so yields no caps at all.
        var caps = (status as JsonObject)?["capabilities"] as JsonObject;
        // Only a real JSON boolean counts. A string "true" or a number 1 fails the conversion and
        // reads as false.
        bool b(string k) => caps?[k] is JsonValue v && v.TryGetValue(out bool x) && x;
        // Null is kept apart from all-false so callers can tell a block that was never advertised
        // from one that turns every feature off.
        return caps is null ? null : new(b("subjectSign"), b("paymentMethodSign"), b("explicitRefund"));
    }
}

/// <summary>
/// Injection seam for the school run: the adapter HTTP tier, the fiscal sync
/// call, the local Receipt writer, the prior-receipt loader + refund-receipt
/// recorder, the cash movement and the shift card-refund ledger. Every
/// delegate may THROW.
/// </summary>
public sealed record SchoolRunDeps
{
    /// <summary>
    /// The location the run is scoped to.
    /// </summary>
    public required string LocationId { get; init; }

    /// <summary>
    /// The shift the run belongs to.
    /// </summary>
    public required string ShiftId { get; init; }

    /// <summary>
    /// The run's currency.
    /// </summary>
    public string Currency { get; init; }

    /// <summary>
    /// The advertised fiscal capabilities (from the adapter's
    /// <c>capabilities</c> block on the <c>/status</c> envelope; null when the
    /// envelope carries none).
    /// </summary>
    public SchoolFiscalCaps? Caps { get; init; }

    /// <summary>
    /// The fiscal port is known to be unavailable for this run.
    /// </summary>
    public bool FiscalUnavailable { get; init; }

    /// <summary>
    /// The adapter HTTP post of a request payload.
    /// </summary>
    public required Func<JsonObject, CancellationToken, Task<bool>> Post { get; init; }

    /// <summary>
    /// The /fiscal sync call: the payload → the server's verdict.
    /// </summary>
    public required Func<JsonObject, CancellationToken, Task<FiscalOutcome>> Fiscal { get; init; }

    /// <summary>
    /// Insert + enqueue the fiscal receipt for a payload and return the
    /// persisted receipt.
    /// </summary>
    public required Func<JsonObject, CancellationToken, Task<Receipt>> Record { get; init; }

    /// <summary>
    /// The refund: the refund input plus its reason → the persisted REFUND receipt.
    /// </summary>
    public required Func<RefundReceiptInput, string, CancellationToken, Task<Receipt>> Refund { get; init; }

    /// <summary>
    /// The PRIOR-receipt ledger. THROWS when unavailable (a lost mirror must
    /// fail the request, never masquerade as "no receipt found").
    /// </summary>
    public required Func<CancellationToken, Task<IReadOnlyList<Receipt>>> LoadReceipts { get; init; }

    /// <summary>
    /// One queued cash movement for OUR receipt.
    /// </summary>
    public required Func<CashMovementType, double, string, string, string, CancellationToken, Task> Movement { get; init; }

    /// <summary>
    /// Shift-ledger land for an ON-DRAWER CARD refund.
    /// </summary>
    public required Func<string, double, string, int?, CancellationToken, Task> ShiftCardRefund { get; init; }
}
