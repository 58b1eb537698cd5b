using System.Collections.Generic;

namespace Garvora.Pos.Service.School;

/// <summary>
/// An open obligation of a school account at the desk. All money in minor units.
/// </summary>
/// <param name="Kind">school_invoice_kind.</param>
/// <param name="Status">school_invoice_status.</param>
/// <param name="Period">The study period the invoice belongs to.</param>
public sealed record SchoolPosInvoice(
    string Id,
    string Number,
    string Kind,
    string Status,
    string Period,
    long TotalMinor,
    long PaidMinor,
    long RemainingMinor,
    bool Overdue)
{
    /// <summary>The minimal handle the optional order link carries.</summary>
    public SchoolPosInvoiceRef Ref =>
        new(Id, Number, Kind, TotalMinor, PaidMinor, RemainingMinor);
}

/// <summary>
/// An applied school payment: still attributable (refundable), with the order
/// it was taken on and the invoice it was applied to, when linked.
/// </summary>
public sealed record SchoolPosPayment(
    string EntryId,
    string At,
    long AmountMinor,
    long RefundableMinor,
    string OrderId,
    string InvoiceId)
{
  /// <summary>
  /// The refund handle is built fresh on every read, so a copy made with a with-expression yields a
  /// matching target, and it takes no part in record equality. Arguments are positional and ordered
  /// differently from this record, with At left out; swapping the two ids or the two amounts would
  /// still compile, so keep this order in step with the target's constructor.
  /// </summary>
  public SchoolPosRefundTarget Target =>
      new(EntryId, OrderId, InvoiceId, AmountMinor, RefundableMinor);
}

/// <summary>
/// The debtor a cashier sees under a student's name: profile label,
/// net balance (minor units), whether the student is over their debt limit,
/// the open invoices and the refundable payments.
/// <see cref="MatchedInvoiceId"/>/<see cref="MatchedStatus"/> name the invoice
/// the current order was matched to, if any.
/// </summary>
public sealed record SchoolPosAccount(
    string Id,
    string Label,
    string Currency,
    long BalanceMinor,
    bool DebtOverLimit,
    IReadOnlyList<SchoolPosInvoice> Invoices,
    IReadOnlyList<SchoolPosPayment> Payments,
    string MatchedInvoiceId,
    string MatchedStatus);

/// <summary>
/// A student contact at the cash desk: the identity an invoice or a payment
/// is addressed to.
/// </summary>
/// <param name="Status">The school status as the search returned it.</param>
public sealed record SchoolContactStudent(string Id, string Name, string Status);
