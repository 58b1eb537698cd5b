namespace Garvora.Pos.Catalog;

/// <summary>The size classes the fit layer + the size editor share — ids
/// and diagonal bands.</summary>
public sealed record PosScreenSizeClass(
    string Id, string Label, double MinDiagIn, double? MaxDiagIn,
    double AssumeDiagIn, double RepDiagIn, int MinTicketRows)
{
    public const string Phone = "phone";
    public const string SmallTablet = "small-tablet";
    public const string Tablet = "tablet";
    public const string Terminal = "terminal";
    public const string Monitor = "monitor";
    public const string Auto = "auto";

    /// <summary>
    /// The bands must stay contiguous and ascending, with each MaxDiagIn equal to the next
    /// MinDiagIn, because Of takes the first match. Monitor is open-ended.
    /// </summary>
    public static IReadOnlyList<PosScreenSizeClass> Classes { get; } = new[]
    {
        new PosScreenSizeClass(Phone, "6″", 0, 7, 5.4, 6.1, 3),
        new PosScreenSizeClass(SmallTablet, "7–8″", 7, 9, 7, 8, 4),
        new PosScreenSizeClass(Tablet, "10–11″", 9, 12, 9, 10.2, 6),
        new PosScreenSizeClass(Terminal, "13–15.6″", 12, 18, 12, 15.6, 8),
        new PosScreenSizeClass(Monitor, "21–24″", 18, null, 18, 24, 10),
    };

    /// <summary>The editor's picker options: Auto first, then the classes.</summary>
    public static IReadOnlyList<string> Choices { get; } =
        new[] { Auto }.Concat(Classes.Select(c => c.Id)).ToList();

    /// <summary>
    /// "auto" is not a class, so it resolves to null here, and Resolve treats it like no choice.
    /// </summary>
    public static PosScreenSizeClass? ById(string? id) =>
        id == null ? null : Classes.FirstOrDefault(c => c.Id == id);

    /// <summary>diag → class (bands contiguous, [min,max)); null for unknowns.</summary>
    public static PosScreenSizeClass? Of(double? diagonalIn) =>
        diagonalIn is not { } d || !double.IsFinite(d) || d <= 0
            ? null
            : Classes.FirstOrDefault(c => d >= c.MinDiagIn && (c.MaxDiagIn is not { } m || d < m));

    /// <summary>The no-passport estimate:
    /// &lt;600 short dip ⇒ phone; touch ⇒ Terminal; desktop ⇒ Terminal,
    /// Monitor only when the long side exceeds 1440 dip.</summary>
    public static PosScreenSizeClass Estimate(double shortDip, double longDip, bool touch)
    {
        // Classes[0] is phone. A non-positive short side skips this check.
        if (shortDip > 0 && shortDip < 600) return Classes[0];
        if (touch) return ById(Terminal)!;
        return longDip > 1440 ? ById(Monitor)! : ById(Terminal)!;
    }

    /// <summary>The effective class: passport diag wins; else explicit
    /// auto-detect choice; else estimate. Pure over (passportDiagIn, choice).</summary>
    public static PosScreenSize Resolve(double? passportDiagIn, string? choice,
        PosScreenSizeClass estimate)
    {
        var fromPassport = Of(passportDiagIn);
        var manual = ById(choice);
        // Precedence is passport diagonal, then explicit class, then the estimate.
        var cls = fromPassport ?? manual ?? estimate;
        var src = fromPassport != null ? PosScreenSizeSource.Passport
            : manual != null ? PosScreenSizeSource.Manual
            : PosScreenSizeSource.Estimate;
        // A diagonal is carried only when it came from the passport.
        return new PosScreenSize(cls, src, fromPassport != null ? passportDiagIn : null);
    }

    /// <summary>A measured manual diag that maps to a class REPLACES the
    /// result with Manual provenance; null/unknown ⇒ the 3-arg resolve
    /// unchanged.</summary>
    public static PosScreenSize Resolve(double? manualDiagIn, double? passportDiagIn,
        string? choice, PosScreenSizeClass estimate)
    {
        // A manual diagonal that is non-positive, NaN or infinite maps to no class and falls
        // through.
        var manual = Of(manualDiagIn);
        return manual is null
            ? Resolve(passportDiagIn, choice, estimate)
            : new PosScreenSize(manual, PosScreenSizeSource.Manual, manualDiagIn);
    }

    /// <summary>The settings↔passport conflict disclosure: non-null iff a
    /// passport class exists AND the explicit choice is a different class
    /// (Auto or no choice is not a conflict). Pure over (passportDiagIn,
    /// choice).</summary>
    public static (PosScreenSizeClass Passport, PosScreenSizeClass Chosen)? Conflict(
        double? passportDiagIn, string? choice)
    {
        var fromPassport = Of(passportDiagIn);
        var manual = ById(choice);
        // Auto, no choice, or an unrecognised id gives ById null, so none of them counts as a
        // conflict.
        return fromPassport is null || manual is null || fromPassport.Id == manual.Id
            ? null : (fromPassport, manual);
    }

    /// <summary>dip/mm from a diag + device pixel dims: hypot(px) over the
    /// diagonal in mm, divided by the system scale (1 when missing or
    /// invalid). Null unless the diag is positive and finite and both pixel
    /// dims are positive.</summary>
    public static double? DipPerMm(double? diagonalIn, int pxW, int pxH, double? scale)
    {
        if (diagonalIn is not { } d || !double.IsFinite(d) || d <= 0 || pxW <= 0 || pxH <= 0) return null;
        // A missing, zero, negative or non-finite scale counts as 1.
        var s = scale is { } sc && double.IsFinite(sc) && sc > 0 ? sc : 1.0;
        // Example: 1920×1080 px on 15.6″ gives 2202.9 px over 396.24 mm, about 5.56 px/mm. At
        // scale 1.5 that is about 3.71 dip/mm.
        return Math.Sqrt((double)pxW * pxW + (double)pxH * pxH) / (d * 25.4) / s;
    }

    /// <summary>The diagonal assumed for a large touch desktop.</summary>
    public const double DesktopTouchBoundDiagIn = 10.4;
    /// <summary>Upper bound for the derived touch-desktop dip/mm.</summary>
    public const double DesktopTouchBoundMaxDipPerMm = 6.222222222222222;

    /// <summary>dip/mm estimate for a touch desktop of at least 1024×600 dip,
    /// assuming a <see cref="DesktopTouchBoundDiagIn"/> diagonal; null when
    /// not touch, not finite, too small, or above
    /// <see cref="DesktopTouchBoundMaxDipPerMm"/>.</summary>
    public static double? DesktopTouchBoundDipPerMm(double longDip, double shortDip, bool touch)
    {
        if (!touch || !double.IsFinite(longDip) || !double.IsFinite(shortDip)) return null;
        // Either argument order works. The larger side is tested against 1024 and the smaller
        // against 600.
        var lo = Math.Max(longDip, shortDip);
        var hi = Math.Min(longDip, shortDip);
        if (lo < 1024 || hi < 600) return null;
        // Example: 1024×600 dip gives 1186.8 over 264.16 mm, about 4.49 dip/mm.
        var dip = Math.Sqrt((double)lo * lo + (double)hi * hi)
            / (DesktopTouchBoundDiagIn * 25.4);
        // Sizes whose estimate exceeds the cap return null instead of being clamped.
        return dip <= DesktopTouchBoundMaxDipPerMm ? dip : null;
    }

    /// <summary>diag from physical mm, rounded to ONE decimal on the
    /// diagonal (never on width/height separately). Bands 1–120″, null
    /// outside them or for non-positive sizes.</summary>
    public static double? DiagonalFromMm(double widthMm, double heightMm)
    {
        if (widthMm <= 0 || heightMm <= 0) return null;
        // Example: 344×194 mm has a 394.9 mm diagonal, which is 15.548″ and rounds to 15.5.
        var d = Math.Round(Math.Sqrt(widthMm * widthMm + heightMm * heightMm) / 25.4, 1);
        return d >= 1 && d <= 120 ? d : null;
    }
}
