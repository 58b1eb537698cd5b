using System.Collections.Generic;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>What the operator sees before settling a part of a check.</summary>
public abstract record GuestPartQuote
{
    /// <summary>
    /// The private constructor keeps this a closed set: only the nested records can derive from it,
    /// so a switch over Ready, Empty, WholeRemainder, Blocked and Refused covers every quote.
    /// </summary>
    private GuestPartQuote() { }

    /// <summary>The part can be charged; the payments already booked against the check are listed.</summary>
    public sealed record Ready(
        GuestCheck.Result Check,
        GuestCheck.PartPlan Plan,
        IReadOnlyList<OrderPartialPayment> Prior) : GuestPartQuote;

    /// <summary>There is nothing left to charge.</summary>
    public sealed record Empty(GuestCheck.Result Check) : GuestPartQuote;

    /// <summary>Only the whole remainder of the check can be settled.</summary>
    public sealed record WholeRemainder(GuestCheck.Result Check) : GuestPartQuote;

    /// <summary>The part cannot be settled for this check.</summary>
    public sealed record Blocked(GuestCheck.Result Check) : GuestPartQuote;

    /// <summary>The choice could not be turned into a plan; the text says why.</summary>
    public sealed record Refused(string Text) : GuestPartQuote;
}

/// <summary>Whether a settled part was recorded.</summary>
public abstract record GuestPartOutcome
{
    /// <summary>
    /// Private so Done and WriteFailed are the only outcomes; a caller handling both has handled
    /// every case, including a completed sale whose booking was not saved.
    /// </summary>
    private GuestPartOutcome() { }

    /// <summary>The part was sold on the till and the settlement booked.</summary>
    public sealed record Done(GuestCheck.PartPlan Plan, Orders.Pay.FiscalOutcome Fiscal) : GuestPartOutcome;

    /// <summary>The sale went through but the settlement record could not be written.</summary>
    public sealed record WriteFailed(Orders.Pay.FiscalOutcome Fiscal) : GuestPartOutcome;
}
