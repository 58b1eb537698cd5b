/*
 * Result of opening a visit; DepositMinor defaults to zero when omitted.
 */
namespace Garvora.Pos.Controller
{
    public sealed record VisitOpenResult(VisitOpenOutcome Outcome, long DepositMinor = 0);
}
