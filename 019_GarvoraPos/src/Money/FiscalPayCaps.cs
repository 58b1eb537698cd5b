namespace Garvora.Pos.Money;

/// <summary>Payment-related capabilities of the connected fiscal printer model:
/// <see cref="PaymentKinds"/> — supports per-method payment frames;
/// <see cref="PaymentMethodSign"/> — payment method sign handling;
/// <see cref="SubjectSign"/>, <see cref="Marking"/> and <see cref="ExplicitRefund"/>
/// default to unsupported.</summary>
public sealed record FiscalPayCaps(bool PaymentKinds, bool PaymentMethodSign,
    bool SubjectSign = false, bool Marking = false, bool ExplicitRefund = false);
