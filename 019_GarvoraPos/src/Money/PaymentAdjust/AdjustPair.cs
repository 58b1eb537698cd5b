using Garvora.Orders.Pay;

namespace Garvora.Pos.Money.PaymentAdjust;

// Документы пары по порядку: refund_income, затем income.

/// <summary>Пара документов коррекции чека терминала.</summary>
public sealed record AdjustPair(IReadOnlyList<AdjustCorrectionDoc> Docs, long TotalMinor, string? Failure = null)
{
    /// <summary>
    /// Only a null Failure is success; failed pairs carry no Docs.
    /// </summary>
    public bool Ok => Failure is null;
}
