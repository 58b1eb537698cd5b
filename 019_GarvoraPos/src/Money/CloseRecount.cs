/*
 * Holds a refusal's tolerance and discrepancy together with the first counted amount.
 */
namespace Garvora.Pos.Money;

public sealed record CloseRecount(double? Tolerance, double? Discrepancy, double FirstCounted);
