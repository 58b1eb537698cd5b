using Garvora.Pos.Catalog;

namespace Garvora.Pos.Design.Look;

/// <summary>The measured input of the look: whether the surface is touch, its dp-per-mm density when known, its
/// size class and the Large hint. Every field is optional and fail-soft: an absent or non-finite density reads as
/// unknown.</summary>
public sealed record PosLookInput(bool Touch, double? DipPerMm = null, PosScreenSizeClass? SizeClass = null, bool Large = false)
{
    /// <summary>The per-mm reference assumed for a touch surface whose density is unknown.</summary>
    public const double UnknownTouchDipPerMm = 6.222222222222222;

    /// <summary>1.2 when the Large hint is set, else 1.0.</summary>
    public double Density => Large ? 1.2 : 1.0;

    /// <summary>The per-mm floor: the measured density when finite and positive, else the unknown-touch reference on
    /// touch, else null.</summary>
    public double? FloorDipPerMm
    {
        get
        {
            // A NaN, infinite, zero or negative measurement counts as unknown.
            if (DipPerMm is { } d && double.IsFinite(d) && d > 0) return d;
            // With an unknown density, touch assumes the reference (a money floor of ceil(12 ×
            // 6.222…) = 75 dp). Mouse gets null, so Floor returns 0.
            return Touch ? UnknownTouchDipPerMm : null;
        }
    }

    /// <summary>The touch-target floor in dp: 12 mm for money controls, 9 mm otherwise, scaled by the per-mm floor and
    /// rounded up. 0 for mouse.</summary>
    public double Floor(bool money) => Touch && FloorDipPerMm is { } d ? Math.Ceiling((money ? 12 : 9) * d) : 0;

    public static PosLookInput From(PosScreenProbe probe, bool touch, PosScreenSize? size = null, bool large = false)
    {
        // A known diagonal recomputes density from pixel size and scale, overriding the probe's
        // own figure.
        var dpi = size?.DiagonalIn is { } di ? PosScreenSizeClass.DipPerMm(di, probe.PxW, probe.PxH, probe.Scale) : probe.DipPerMm;
        // Without a measured density the host's bound for its long/short edges stands in.
        var bound = dpi ?? PosScreenSizeClass.DesktopTouchBoundDipPerMm(probe.LongDip, probe.ShortDip, touch);
        // The size class is null when no size is given.
        return new PosLookInput(touch, bound, size?.Class, large);
    }

    /// <summary>
    /// A mouse surface has no floor and no density.
    /// </summary>
    public static PosLookInput Mouse { get; } = new(false);

    /// <summary>
    /// On touch, the floor comes from the reference per-mm value.
    /// </summary>
    public static PosLookInput TouchUnknown { get; } = new(true);
}
