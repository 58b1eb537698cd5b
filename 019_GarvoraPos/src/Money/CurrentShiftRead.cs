namespace Garvora.Pos.Money;

/// <summary>
/// <c>GET /shifts/current</c>, narrowed to the two things the island may know about a
/// shift it does not own: whether it is open and the attempt.
/// </summary>
public sealed record CurrentShiftRead(CashShiftRecord Shift,
    CloseAttemptRef? CloseAttempt);
