/*
 * Describes one receipt issued outside an order flow: its kind, location, single line, amount,
 * currency and method, with a 20000 millisecond timeout unless the caller gives another.
 */
using Garvora.Pos.Money;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller
{
    public sealed record StandaloneReceiptInput(
        StandaloneReceiptKind Kind,
        string LocationId,
        string ReceiptOpId,
        string LineName,
        double Amount,
        int FiscalMinor,
        string Currency,
        string Method,
        string? ShiftId = null,
        ReceiptAudit? Audit = null,
        JsonObject? Terminal = null,
        int TimeoutMs = 20000)
    {
        public string? OrderId { get; init; }

        /// <summary>
        /// Each entry pairs a string with a long; the record does not check them against Amount.
        /// </summary>
        public IReadOnlyList<(string, long)>? SplitPayments { get; init; }

        public string? OrderNumber { get; init; }

        public string? PaymentMethodSign { get; init; }

        public FiscalPayCaps? KnownCaps { get; init; }
    }
}
