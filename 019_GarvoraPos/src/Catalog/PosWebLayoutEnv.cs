/*
 * Works out the web layout's screen density in DIP per millimetre and records how it was obtained.
 * Of builds it from a size source, a screen probe and the window size; Mouse is a non-touch preset
 * with no density.
 */
using System;

namespace Garvora.Pos.Catalog;

public sealed record PosWebLayoutEnv(
    bool       Touch,
    double?    Q,
    PosQSource QSource,
    double?    QUpperBound,
    int?       MinTicketRows)
{
    public static PosWebLayoutEnv Mouse { get; } =
        new PosWebLayoutEnv(Touch: false, null, PosQSource.Unverified, null, null);

    public static PosWebLayoutEnv Of(
        PosScreenSize size, PosScreenProbe probe, bool touch, double windowW, double windowH)
    {
        // Diagonal length in DIP divided by diagonal in mm: 1280×800 on 10 in gives 1509.4 / 254 ≈
        // 5.94.
        static double? FromDiag(double? k, double w, double m) =>
            k is double d && double.IsFinite(d) && d > 0 && w > 0 && m > 0
                ? Math.Sqrt(w * w + m * m) / (d * 25.4)
                : null;

        // Probe pixels divided by the scale are used only when both sides are positive; otherwise
        // the window size, floored at zero.
        var spatial = probe.PxW > 0 && probe.PxH > 0;
        var scale   = probe.Scale is double sr && double.IsFinite(sr) && sr > 0 ? sr : 1.0;
        var w       = spatial ? probe.PxW / scale : Math.Max(0, windowW);
        var m       = spatial ? probe.PxH / scale : Math.Max(0, windowH);

        double? q;
        var    qs = PosQSource.Unverified;

        switch (size.Source)
        {
            // Probe density wins when spatial; the diagonal is the fallback.
            case PosScreenSizeSource.Passport:
                q  = spatial ? probe.DipPerMm : null;
                q ??= FromDiag(size.DiagonalIn, w, m);
                qs = PosQSource.Model;
                break;
            case PosScreenSizeSource.Manual:
                if (size.DiagonalIn is double dd)
                {
                    q  = FromDiag(dd, w, m);
                    qs = PosQSource.Model;
                }
                else
                {
                    q  = FromDiag(size.Class.AssumeDiagIn, w, m);
                    qs = PosQSource.Class;
                }
                break;
            default:
                q  = PosScreenSizeClass.DesktopTouchBoundDipPerMm(Math.Max(w, m), Math.Min(w, m), touch);
                qs = PosQSource.Class;
                break;
        }

        // A null density is always reported as Unverified, whatever branch ran.
        if (q is null)
        {
            qs = PosQSource.Unverified;
        }

        // The 6.6 cap applies only to touch screens whose short side is under 600 DIP.
        double? bound =
            touch && w > 0 && m > 0 && Math.Min(w, m) < 600.0 ? 6.6 : null;

        return new PosWebLayoutEnv(touch, q, qs, bound, size.MinTicketRows);
    }
}
