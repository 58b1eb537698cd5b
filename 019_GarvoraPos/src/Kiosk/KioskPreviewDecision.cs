/*
 * Holds a preview outcome; ApplyNow is true only for the exact, case-sensitive state "applied".
 */
namespace Garvora.Pos.Kiosk;

public sealed record KioskPreviewDecision(string State, string? Reason = null)
{
    public bool ApplyNow => State == "applied";
}
