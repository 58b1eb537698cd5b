/*
 * Immutable outcome of a payment-method adjustment: Result carries the outcome as a string, Ok and
 * NeedsPin test it for "ok" and "needsPin", and Refused builds a refusal carrying only a code.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.PaymentAdjust;

public sealed record AdjustVerdict
{
    public required string Result { get; init; }
    public string? Refusal { get; init; }
    public string? FromMethod { get; init; }
    public string? ToMethod { get; init; }
    public double Amount { get; init; }
    public string? ReasonCode { get; init; }
    public string? By { get; init; }
    public string? ApprovedBy { get; init; }
    public string? ShiftId { get; init; }
    public string? OrigShiftId { get; init; }
    public string FiscalMode { get; init; } = "none";
    /// <summary>
    /// Unset lists default to empty arrays, never null.
    /// </summary>
    public IReadOnlyList<AdjustTender> TendersAfter { get; init; } = Array.Empty<AdjustTender>();
    public IReadOnlyList<AdjustFiscalDoc> Fiscal { get; init; } = Array.Empty<AdjustFiscalDoc>();
    public AdjustShift? Shift { get; init; }

    /// <summary>
    /// Case-sensitive exact match, so "OK" gives false.
    /// </summary>
    public bool Ok => Result == "ok";
    public bool NeedsPin => Result == "needsPin";

    /// <summary>
    /// Other fields keep their defaults: nulls, zero Amount, empty lists, FiscalMode "none".
    /// </summary>
    internal static AdjustVerdict Refused(string code) =>
        new()
        {
            Result = "refused",
            Refusal = code,
        };
}
