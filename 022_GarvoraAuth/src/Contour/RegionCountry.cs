/*
 * Returns the OS region's two-letter code in upper case, or null for the invariant region "IV", a
 * code that is not two letters, or an ArgumentException.
 */
using System.Globalization;

namespace Garvora.Auth.Contour;

public static class RegionCountry
{
    public static string? Current()
    {
        try
        {
            var iso = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            return iso is { Length: 2 } and not "IV" ? iso.ToUpperInvariant() : null;
        }
        catch (ArgumentException) { return null; }
    }
}
