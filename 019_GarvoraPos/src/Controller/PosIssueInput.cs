/*
 * Carries the sale to issue plus optional audit, terminal JSON and stored-value tender; the
 * init-only extras let callers attach marking codes, an operation id or an already-issued fiscal
 * outcome.
 */
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller
{
    public sealed record PosIssueInput(IssueRemoteReceiptInput Sale, ReceiptAudit? Audit = null, JsonObject? Terminal = null, StoredValueTender? StoredValue = null)
    {
        /// <summary>
        /// Init-only properties are set in an object initializer after the positional arguments and
        /// stay null when left out.
        /// </summary>
        public IReadOnlyDictionary<string, string>? MarkingCodes { get; init; }

        public string? FiscalOpId { get; init; }

        public FiscalOutcome? PreIssued { get; init; }

        public JsonObject? FiscalFirstBlock { get; init; }
    }
}
