/*
 * Defines immutable records for a school refund: a plan holding refund lines, and an outcome
 * reporting success plus optional details.
 */
using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Service.School;

public sealed record SchoolRefundPlan(bool Ok, bool Full, IReadOnlyList<RefundLineInput> Items, string? Code);
/// <summary>
/// Only Ok is required; every other field defaults to null or false, so callers set just what
/// applies.
/// </summary>
public sealed record SchoolRefundOutcome(
    bool Ok,
    string? Error = null,
    long? RefundableMinor = null,
    bool Queued = false,
    FiscalOutcome? Fiscal = null,
    bool FiscalUnsupported = false,
    Receipt? Receipt = null,
    bool RegistryMissing = false,
    bool MovementFailed = false);
