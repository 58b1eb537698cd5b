/*
 * Decides whether a time's hour falls inside a start-to-end hour window, which defaults to 23 to
 * 8.
 */
namespace Garvora.Pos.Scan;

public sealed record AlcoholCurfew(int StartHour, int EndHour)
{
    public static AlcoholCurfew RuAlcoholSaleCurfew { get; } = new(23, 8);

    public static bool IsWithinAlcoholCurfew(TimeOnly now, AlcoholCurfew? curfew = null)
    {
        var c = curfew ?? RuAlcoholSaleCurfew;
        var hour = now.Hour;
        if (c.StartHour <= c.EndHour) return hour >= c.StartHour && hour < c.EndHour;
        // A start after the end wraps past midnight: with 23 to 8, hours 23 and 2 match, but hour
        // 8 does not.
        return hour >= c.StartHour || hour < c.EndHour;
    }

    public bool Contains(TimeOnly now) => IsWithinAlcoholCurfew(now, this);
}
