/*
 * Models the two ways a shift close count can be refused as a closed hierarchy, since the private
 * constructor allows only the nested records as subtypes. The exception carries the refusal and
 * puts the subtype's name in its message.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money;

public abstract record CloseCountRefusal
{
    private CloseCountRefusal()
    {
    }

    public sealed record RecountRequired(double? Tolerance, double? Discrepancy) : CloseCountRefusal;

    public sealed record ReasonRequired(IReadOnlyList<string> Reasons, double? Discrepancy) : CloseCountRefusal;
}

public sealed class CloseCountRefusedException : InvalidOperationException
{
    public CloseCountRefusal Refusal { get; }

    public CloseCountRefusedException(CloseCountRefusal refusal) : base("shift close count refused: " + refusal.GetType().Name) => Refusal = refusal;
}
