namespace Garvora.Pos.Money;

/// <summary>Fiscal vendor capabilities (<c>capabilities.paymentKinds</c> /
/// <c>paymentMethodSign</c> / <c>subjectSign</c>). Absent (legacy vendor) means all false.</summary>
public sealed record FiscalPayCaps(bool PaymentKinds, bool PaymentMethodSign, bool SubjectSign = false);
