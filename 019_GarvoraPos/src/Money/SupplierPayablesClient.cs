/*
 * Searches suppliers and posts supplier payments over an injected MoneyPost delegate. Request
 * bodies and response parsing come from the SupplierPayables helpers, and every result or failure
 * of a payment post is reduced to a PayableOutcome.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Data;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Money;

/// <summary>
/// Client for the supplier-payment contract (<c>/admin/crm/counterparties/list</c> +
/// <c>/admin/crm/payables/payment</c>): supplier search and payment posting.
/// </summary>
public sealed class SupplierPayablesClient(MoneyPost post)
{
    public const string ListPath = "/admin/crm/counterparties/list";
    public const string PaymentPath = "/admin/crm/payables/payment";

    /// <summary>
    /// A query under two characters after trimming returns an empty list without calling the
    /// server.
    /// </summary>
    public async Task<IReadOnlyList<SupplierCard>> SearchAsync(string? locationId,
        string query, CancellationToken ct = default)
    {
        // at least 2 chars
        if (query.Trim().Length < 2) return Array.Empty<SupplierCard>();
        var data = await post(ListPath, SupplierPayables.SearchBody(locationId, query), ct).ConfigureAwait(false);
        return SupplierPayables.ParseCards(data);
    }

    public async Task<PayableOutcome> PostPaymentAsync(string? locationId, PayablePayment p,
        CancellationToken ct = default)
    {
        // When the write gate refuses cash-movement writes, nothing is sent and the outcome is
        // Failed.
        if (PosWriteGate.Current.Refuses(PosWritePoint.CashMovement, nameof(PostPaymentAsync)))
            return PayableOutcome.Failed;
        try
        {
            var data = await post(PaymentPath, SupplierPayables.PaymentBody(locationId, p), ct).ConfigureAwait(false);
            if (data is null) return PayableOutcome.Failed;
            // A true "duplicate" flag means the server already had this paymentRef; anything else
            // counts as accepted.
            return data["duplicate"] is JsonValue jv && jv.TryGetValue<bool>(out var d) && d
                ? PayableOutcome.Duplicate : PayableOutcome.Accepted;
        }
        catch (StaffApiException ex) { return SupplierPayables.OutcomeOf(ex.Status, ex.ErrorCode); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return PayableOutcome.Failed; }
    }
}
