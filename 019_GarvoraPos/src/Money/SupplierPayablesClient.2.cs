using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// Suppliers in the shared crm and the payment claim against one. Both calls go
/// through the till's own <see cref="MoneyPost"/>.
/// </summary>
public sealed class SupplierPayablesClient(MoneyPost post)
{
    /// <summary>Read: the account picker. Admin-gated.</summary>
    public const string ListPath = "/admin/crm/counterparties/list";

    /// <summary>Write: the payment claim, exactly once per <c>paymentRef</c>.</summary>
    public const string PaymentPath = "/admin/crm/payables/payment";

    /// <summary>
    /// Matching live suppliers for the picker. A query shorter than two characters
    /// touches no network.
    /// </summary>
    public async Task<IReadOnlyList<SupplierCard>> SearchAsync(
        string locationId, string query, CancellationToken ct = default)
    {
        // The query is trimmed here and again in SearchBody, so the length check and the text sent
        // always agree.
        if (query.Trim().Length < 2)
        {
            return [];
        }
        JsonNode data = await post(ListPath, SupplierPayables.SearchBody(locationId, query), ct)
            .ConfigureAwait(false);
        return SupplierPayables.ParseCards(data);
    }

    /// <summary>
    /// Records the payment once — a replay across devices, or this same device retried, is
    /// reported apart and never posts the credit twice.
    /// </summary>
    public async Task<PayableOutcome> PostPaymentAsync(
        string locationId, PayablePayment p, CancellationToken ct = default)
    {
        try
        {
            JsonNode data = await post(PaymentPath, SupplierPayables.PaymentBody(locationId, p), ct)
                .ConfigureAwait(false);
            // Only a literal JSON true marks a duplicate. A missing flag, a non-boolean value or
            // false are all read as a fresh post.
            return data["duplicate"] is JsonValue v && v.TryGetValue(out bool dup) && dup
                ? PayableOutcome.Duplicate : PayableOutcome.Posted;
        }
        catch (StaffApiException e)
        {
            return SupplierPayables.OutcomeOf(e.Status, e.ErrorCode);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return PayableOutcome.Failed;
        }
    }
}
