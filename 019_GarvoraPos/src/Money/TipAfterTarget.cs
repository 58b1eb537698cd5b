/*
 * Immutable record carrying an order's identifiers, subtotal, currency and preset and method
 * lists, with Added defaulting to zero when omitted.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Money;

public sealed record TipAfterTarget(
    string OrderId, int OrderNumber, string LocationId, string ShiftId,
    double Subtotal, string Currency,
    IReadOnlyList<int> Presets, IReadOnlyList<string> Methods, double Added = 0
);
