/*
 * Turns an ActDecision into its wire string.
 */
namespace Garvora.Tsd.Egais;

public static class ActDecisions
{
    public static string Wire(this ActDecision d)
    {
        // Any value other than Accepted or Rejected becomes "Differences".
        return d switch
        {
            ActDecision.Accepted => "Accepted",
            ActDecision.Rejected => "Rejected",
            _ => "Differences"
        };
    }
}
