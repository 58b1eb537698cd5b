using System;

namespace Garvora.Pos.Host;

/// Target dimensioni per tutti i chip e bottoni del POS (pixel CSS).
/// Mouse invariato: tipografia naturale. Touch: adattivo per schermo; sotto
/// 1024×600 o con dimensioni non valide si ferma a 56, come pure quando il
/// rapporto supera <see cref="BoundMaxQ"/>.
public static class PosChipTarget
{
    public const double Natural = 36;
    public const double BoundDiagonalInches = 10.4;
    public const double BoundMaxQ = 6.222222222222222;

    public static double Chip(bool touch, double screenW, double screenH)
        => touch ? Math.Max(Natural, TouchTarget(screenW, screenH)) : Natural;

    public static double TouchTarget(double screenW, double screenH)
    {
        // Written as !(x > 0) so NaN also falls back to 56.
        if (!(screenW > 0) || !(screenH > 0)) return 56;
        double hi = Math.Max(screenW, screenH), lo = Math.Min(screenW, screenH);
        if (hi < 1024 || lo < 600) return 56;
        // Pixel diagonal over 264.16 mm: 1280×800 gives q ≈ 5.71, so ceil(51.4) = 52.
        double q = Math.Sqrt(screenW * screenW + screenH * screenH) / (BoundDiagonalInches * 25.4);
        return q > BoundMaxQ ? 56 : Math.Max(44, Math.Ceiling(9 * q));
    }
}
