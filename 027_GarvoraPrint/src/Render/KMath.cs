using System;

namespace Garvora.Print.Render;

internal static class KMath
{
    /// <summary>Math.Round rounds half-to-even; this rounds half-up explicitly.</summary>
    public static int RoundToInt(double v)
    {
        // Floor-based rounding sends 2.5 to 3 and -2.5 to -2.
        double floor = Math.Floor(v);
        return (int)(v - floor >= 0.5 ? floor + 1 : floor);
    }
}
