namespace Garvora.Pos.Catalog;

/// <summary>Resolved stage layout the view renders — mirrors
/// `resolvePosTakingLayout`. The UI scale is part of it: at Lg geometry the
/// ticket widens ×1.2 (desktop parity) and the thresholds compare against the
/// scaled minimums.</summary>
public sealed record PosTakingLayout(
    PosTicketPlacement Placement,
    PosTicketSide TicketSide,
    double TicketWidth,
    double TicketHeightShare,
    PosLayoutMode Requested,
    bool Fallback,
    /// <summary>Pixel ratio for fixed CSS-px token widths (web tokens are
    /// authored = native at 120% ⇒ 1.2; 1 otherwise).</summary>
    double TokenScale)
{
    /// <summary>
    /// Side and Bottom both keep the ticket inline; only the drawer hides it.
    /// </summary>
    public bool TicketInline => Placement != PosTicketPlacement.Drawer;

    /// <summary>
    /// Resolve never sets this or MenuWidth, so they stay false and 0 unless a caller supplies them
    /// in an initializer or with-expression.
    /// </summary>
    public bool TicketCompact { get; init; }

    public double MenuWidth { get; init; }

    /// <summary>
    /// Any placement other than Side or Bottom renders as the drawer.
    /// </summary>
    public PosWebLayoutKind Kind => Placement switch
    {
        PosTicketPlacement.Side => PosWebLayoutKind.Split,
        PosTicketPlacement.Bottom => PosWebLayoutKind.Bottom,
        _ => PosWebLayoutKind.Drawer,
    };
}

/// <summary>Resolver mirror. The picker always offers Split and Bottom: a
/// preferred mode that cannot fit falls back to the side ticket when the
/// window is wide enough, else to the drawer; Drawer always fits.</summary>
public static class PosTakingLayouts
{
    /// <summary>Ticket never narrower than this (× k for the pixel
    /// presentation).</summary>
    public const double TicketMinWidth = 340;
    /// <summary>Wide enough for the Split (user-validated).</summary>
    public const double SideMinWidth = 800;
    /// <summary>Minimum window height for the Split.</summary>
    public const double SplitMinHeight = 480;
    /// <summary>Content column min 480 + ticket min 280: the tokens'
    /// Bottom-band window minimum.</summary>
    public const double BottomMinHeight = 760;
    /// <summary>
    /// This is a share of the window height, not scaled by k, and it is passed for every placement,
    /// the side ticket included.
    /// </summary>
    public const double BottomTicketShare = 0.45;

    /// <summary>The Lg UI scale (1.2): every geometry threshold scales so Lg
    /// KEEPS the same tile columns (values above are the Normal base — the k
    /// multiplies).</summary>
    public const double LargeScale = 1.2;

    /// <summary>Grid ⇔ ticket gaps.</summary>
    public const double GridGaps = 32;

    /// <summary>Pixel ratio for FIXED token widths (desktop parity): the web
    /// tokens are AUTHORED = native at Lg 120% (1.2); native platforms
    /// already bake the scale outside this model ⇒ 1.</summary>
    public static double TokenScale(PosUiScale s) => s == PosUiScale.Lg ? LargeScale : 1;

    /// <summary>Ticket width as a window share per preference (base).</summary>
    public static double Share(PosTicketWidth w) => w switch
    {
        PosTicketWidth.Narrow => 0.28,
        PosTicketWidth.Wide => 0.40,
        _ => 0.34,
    };
    /// <summary>Ticket max width per preference (base, unscaled).</summary>
    public static double TicketMaxWidth(PosTicketWidth w) => w switch
    {
        PosTicketWidth.Narrow => 440,
        PosTicketWidth.Wide => 640,
        _ => 520,
    };

    /// <summary>Desired ticket width for a window and preference (k = UI
    /// scale; default 1; mirrors posUi.js ticketWidthFor).</summary>
    public static double TicketWidthFor(
        double windowWidth, PosTicketWidth w, double k = 1)
        => Math.Round(Math.Clamp(windowWidth * Share(w), TicketMinWidth * k, TicketMaxWidth(w) * k));

    /// <summary>Resolve placement + ticket width for a stage geometry and
    /// usable window. A non-positive window (not laid out yet) yields the
    /// preferred placement unvalidated. <paramref name="minTile"/> is the
    /// look's minimum tile width at this k; desktop's digital default (158
    /// at 1.0) keeps one stable oracle (mirror: resolvePosTakingLayout).</summary>
    public static PosTakingLayout Resolve(
        PosTakingGeometry g, double width, double height, double minTile = 158)
    {
        // Ticket width is computed before the size guard, so an unlaid window still gets the
        // clamped minimum. 0 × 0.34 clamps up to 340 at Normal and 408 at Lg. At 1200 wide and
        // Normal, 1200 × 0.34 = 408 sits inside [340, 520].
        var k = TokenScale(g.UiScale);
        var ticketWidth = TicketWidthFor(width, g.TicketWidth, k);
        if (width <= 0 || height <= 0)
        {
            // Before layout every non-Drawer preference shows the side ticket, Bottom included,
            // and Fallback stays false.
            var unchecked_ = g.LayoutMode == PosLayoutMode.Drawer
                ? PosTicketPlacement.Drawer : PosTicketPlacement.Side;
            return new PosTakingLayout(unchecked_, g.TicketSide, ticketWidth,
                BottomTicketShare, g.LayoutMode, false, k);
        }
        var canSide = width >= SideMinWidth * k;
        // The split needs the ticket plus two minimum tiles and the gaps. At Normal, 1000 wide
        // gives 340 + 2 × 158 + 32 = 688, which fits.
        var splitFits = width >= ticketWidth + 2 * minTile + GridGaps
            && height >= SplitMinHeight * k;
        // Height alone decides the bottom band: 760 at Normal, 912 at Lg.
        var bottomFits = height >= BottomMinHeight * k;
        // Fallback is true only when a Split or Bottom preference could not be honoured. A mode
        // outside the three picks by width without flagging it.
        var (placement, fallback) = g.LayoutMode switch
        {
            PosLayoutMode.Split =>
                splitFits ? (PosTicketPlacement.Side, false)
                    : canSide ? (PosTicketPlacement.Side, true)
                    : (PosTicketPlacement.Drawer, true),
            PosLayoutMode.Bottom =>
                bottomFits ? (PosTicketPlacement.Bottom, false) : canSide ? (PosTicketPlacement.Side, true) : (PosTicketPlacement.Drawer, true),
            PosLayoutMode.Drawer =>
                (PosTicketPlacement.Drawer, false),
            _ =>
                canSide ? (PosTicketPlacement.Side, false) : (PosTicketPlacement.Drawer, false),
        };
        return new PosTakingLayout(placement, g.TicketSide, ticketWidth,
            BottomTicketShare, g.LayoutMode, fallback, k);
    }
}
