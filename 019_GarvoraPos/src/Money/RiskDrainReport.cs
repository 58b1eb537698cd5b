namespace Garvora.Pos.Money;

/// <summary>One drain pass of the risk-event queue: sent, rejected, still left, and whether it stopped early.</summary>
public sealed record RiskDrainReport(int Sent, int Rejected, int Left, bool Stopped)
{
    public static readonly RiskDrainReport Empty = new(0, 0, 0, false);
}
