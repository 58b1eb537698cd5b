using System.Globalization;
using System.Net.Http;

namespace Garvora.Pos.Money;

/// <summary>Supplier search hit: id and display name.</summary>
public sealed record SupplierCard(string Id, string Name);

/// <summary>POST <c>/admin/crm/payables/payment</c> body.</summary>
public sealed record PayablePayment(string CounterpartyId, long AmountMinor,
    string PaymentRef, string Date, string? Note = null);

public static partial class SupplierPayables
{
    /// <summary>
    /// Stable key for one POS movement: the document number (if any) + «POS {id}», at most 120 chars.
    /// </summary>
    public static string PaymentRef(string movementId, string? docNumber)
    {
        // The document number is passed with 60 so it leaves room for the POS suffix within the
        // 120 limit.
        var o = SupplierPayout.OneLine(docNumber, 60);
        var key = (o is not null ? o + " · POS " + movementId : "POS " + movementId);
        // Longer keys are cut to their first 120 characters.
        return key.Length <= 120 ? key : key[..120];
    }

    /// <summary>
    /// The payment body for one movement, or null if the movement isn’t a supplier payment
    /// (only supplier outflows have a known supplier and non-zero amount).
    /// </summary>
    public static PayablePayment? PaymentFor(CashMovement mv, string? note, DateOnly? today = null)
    {
        // A blank or whitespace counterparty id counts as no supplier.
        var id = mv.Counterparty?.Id?.Trim() ?? "";
        if (mv.Type != "pay_out" || mv.Category != "supplier_payment" || id.Length == 0)
            return null;
        // Converts to hundredths, rounding halves away from zero, e.g. 0.125 becomes 13.
        var minor = (long)Math.Round(mv.Amount * 100, MidpointRounding.AwayFromZero);
        // Zero or negative amounts after rounding give no payment.
        return minor > 0
            ? new PayablePayment(
                id, minor, PaymentRef(mv.Id, mv.DocNumber),
                (today ?? DateOnly.FromDateTime(DateTime.Now)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                SupplierPayout.OneLine(note, 500))
            : null;
    }

    /// <summary>Server status and error code → outcome.</summary>
    public static PayableOutcome OutcomeOf(int status, string? error) =>
        status switch
        {
            401 or 403 => PayableOutcome.NoRights,
            409 when error?.Contains("not_supplier") == true => PayableOutcome.NotSupplier,
            0 => PayableOutcome.Offline,
            _ => PayableOutcome.Failed
        };
}
