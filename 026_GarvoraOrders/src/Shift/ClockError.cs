/*
 * Represents clock-operation failures as a closed family of nested records deriving from one
 * abstract record. Callers pattern-match on the case, and some cases carry details such as an open
 * shift, limits, distances or retry delays.
 */
using System.Collections.Generic;

namespace Garvora.Orders.Shift;

/// <summary>Erreur reçue du backend pour une opération C3/C4. Union fermée.</summary>
public abstract record ClockError
{
    /// <summary>
    /// The private constructor is reachable only from nested types, so no record outside this one
    /// can derive from ClockError.
    /// </summary>
    private ClockError() { }

    public sealed record AlreadyIn(StaffShift OpenShift) : ClockError;
    public sealed record NotIn : ClockError;
    public sealed record AlreadyOnBreak : ClockError;
    public sealed record NotOnBreak : ClockError;
    public sealed record BreakLimit(int? Limit) : ClockError;
    public sealed record TerminalRequired : ClockError;
    public sealed record InvalidTerminal : ClockError;
    public sealed record TerminalLocationMismatch : ClockError;
    /// <summary>
    /// Both values are nullable, so callers must handle a missing distance or radius.
    /// </summary>
    public sealed record OutsideLocation(double? DistanceM, double? RadiusM) : ClockError;
    public sealed record TimesheetLocked : ClockError;
    public sealed record InvalidPin : ClockError;
    public sealed record PinLocked(int? RetryAfterSec) : ClockError;
    public sealed record EmployeesOnly : ClockError;
    public sealed record Busy : ClockError;
    public sealed record Network : ClockError;
    public sealed record SignedOut : ClockError;
    /// <summary>
    /// Holds the raw status number and code string as received.
    /// </summary>
    public sealed record Unknown(int Status, string Code) : ClockError;
    /// <summary>clock-out refusé par les précheck X_Clock (commandes non encaissées). 409 open_checks.</summary>
    public sealed record OpenChecks(bool Approve, IReadOnlyList<OpenCheckOrder> Orders, bool CashShift, bool ApproverNeeded) : ClockError
    {
        /// <summary>Confirmation autorisée sans manager (mode Non).</summary>
        public bool CanConfirm => !ApproverNeeded;
    }
}
