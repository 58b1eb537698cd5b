namespace Garvora.Business.Menu;

/// <summary>The price keypad's rounding steps in money units.</summary>
public static class PriceRoundings
{
    public static double Step(PriceRounding r) => r switch
    {
        PriceRounding.One => 1,
        PriceRounding.Five => 5,
        PriceRounding.Ten => 10,
        _ => 0.01,
    };
}
