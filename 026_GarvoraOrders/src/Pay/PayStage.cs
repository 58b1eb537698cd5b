/*
 * Models payment progress as a closed set of stage records, each carrying that stage's data:
 * totals, receipt state, fiscal outcome or error.
 */
using Garvora.Auth.Canon;

namespace Garvora.Orders.Pay;

public abstract record PayStage
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the set of stages is fixed
    /// here.
    /// </summary>
    private PayStage() { }

    public sealed record Sending           : PayStage;
    /// <summary>
    /// Canon defaults to null when it is not supplied.
    /// </summary>
    public sealed record Paid(double Total, double Tip, string Method, CanonOutcome? Canon = null) : PayStage;
    public sealed record Receipt(bool Recorded)                         : PayStage;
    public sealed record Fiscal (FiscalOutcome Outcome, string Text)    : PayStage;
    public sealed record Failed (string Error)                          : PayStage;
}
