namespace Garvora.Pos.Catalog;

/// <summary>De drie standaard-formaten.</summary>
public static class PosFormFactors
{
    /// <summary>
    /// Zero or negative short sides never count as phone, and exactly 600 is not a phone either.
    /// </summary>
    public const int PhoneShortSide = 600;

    /// <summary>
    /// Welk formaat? Korte zijde (min(breedte, hoogte)) &lt; 600 px = telefoon,
    /// geen tussenstand; anders tablet (touch) of werkstation.
    /// </summary>
    public static PosFormFactor Of(int shortSide, bool touch)
        => shortSide is > 0 and < PhoneShortSide
            ? PosFormFactor.Phone
            : touch ? PosFormFactor.Touch : PosFormFactor.Desktop;

    /// <summary>
    /// hasTouch runs only when no override is given.
    /// </summary>
    public static bool TouchInput(bool? touchOverride, Func<bool> hasTouch)
        => touchOverride ?? hasTouch();

    public static string Id(this PosFormFactor ff) => ff switch
    {
        PosFormFactor.Phone => "phone",
        PosFormFactor.Touch => "touch",
        _ => "desktop",
    };
}
