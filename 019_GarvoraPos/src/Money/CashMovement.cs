namespace Garvora.Pos.Money;

/// <summary>
/// A shift's pay-in / pay-out / payback movement (`PosCashMovement`).
/// </summary>
public sealed record CashMovement
{
    /// <summary>Movement id; empty by default.</summary>
    public string Id { get; init; } = "";

    public string Type { get; init; } = "";

    public double Amount { get; init; }

    public string? Reason { get; init; }

    public CashierRef By { get; init; }

    public string At { get; init; }

    /// <summary>Business purpose of a money-out / money-in — one of `CashMovementCategories`. Optional on the wire and in storage: `null` for movements created before categories existed (or while the cashier hasn't picked one).</summary>
    public string? Category { get; init; }

    /// <summary>Who a money-out was paid to — a supplier for `supplier_payment`, a bank for `bank_deposit`. `null` otherwise.</summary>
    public MovementCounterparty? Counterparty { get; init; }

    /// <summary>Document no. for the money-out — an invoice no. for a supplier payment, a bank slip no. for a deposit. `null` when not given.</summary>
    public string? DocNumber { get; init; }
}

/// <summary>
/// The party a money-out movement was paid to.
/// </summary>
public sealed record MovementCounterparty(string? Id = null, string? Name = null);

/// <summary>
/// The fixed set of `CashMovement.Category` values + their UI helpers (allowed-per-type lists, "needs a comment?", counterparty kind, document label).
/// </summary>
public static class CashMovementCategories
{
    public const string SupplierPayment = "supplier_payment";

    public const string BankDeposit = "bank_deposit";

    public const string Other = "other";

    /// <summary>Every value, broadest first.</summary>
    public static readonly string[] All = new[] { "supplier_payment", "bank_deposit", "owner_draw", "owner_contribution", "change", "guest_refund", "receipt_refund", "other" };

    /// <summary>The categories a movement of the given `type` may use — the category dropdown lists exactly these.</summary>
    public static IReadOnlyList<string> ForType(CashMovementType type)
    {
        IReadOnlyList<string> r;
        switch (type)
        {
            case CashMovementType.PayIn:
                // A pay-in may use only these three categories; a supplier payment or bank deposit
                // is never offered as money coming in.
                r = ["owner_contribution", "change", Other];
                break;
            case CashMovementType.PayOut:
                r = [SupplierPayment, BankDeposit, "owner_draw", "change", "guest_refund", Other];
                break;
            // Every type other than PayIn and PayOut, payback included, falls here, so a new enum
            // member silently gets this list.
            default:
                r = [BankDeposit, "owner_draw", Other];
                break;
        }

        return r;
    }

    /// <summary>True only for `other` — the server rejects an untitled `other`, so the cashier types what it was.</summary>
    public static bool NeedsComment(string category)
    {
        // The comparison is ordinal and case-sensitive, so "Other" or "OTHER" does not need a
        // comment.
        return category == Other;
    }

    /// <summary>Who is paid — only a money-out for a supplier bill is an actual supplier payment.</summary>
    public static bool HasCounterparty(CashMovementType type, string? category)
    {
        // Both checks are needed: a pay-in tagged supplier_payment still has no counterparty.
        return category == SupplierPayment && type == CashMovementType.PayOut;
    }

    /// <summary>Which supplier document the uploaded photo is labelled as; `null` for the cash-only categories (nothing to attach).</summary>
    public static MovementDocKind? DocKind(CashMovementType type, string? category)
    {
        // The supplier check runs first, and it already requires PayOut.
        if (HasCounterparty(type, category))
        {
            return MovementDocKind.Supplier;
        }

        // Unlike the supplier case, the type is not checked here, so a bank_deposit movement of
        // any type gets the Deposit label.
        if (category == BankDeposit)
        {
            return MovementDocKind.Deposit;
        }

        return null;
    }
}
