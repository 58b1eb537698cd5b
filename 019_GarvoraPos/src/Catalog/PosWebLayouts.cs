/*
 * Computes sizing tokens and layout decisions for a point-of-sale screen measured in CSS pixels:
 * touch-target sizes, whether split, bottom or drawer arrangements fit, how many ticket rows fit,
 * how wide the ticket column gets, and how header and dock controls wrap. Most helpers are pure
 * functions of width, height, a q value and a row unit R, and Known gates every q so that missing
 * or non-positive values switch to R-based or fixed-pixel fallbacks. ForTaking normalises the
 * viewport, turns a previous placement into a layout kind, hands everything to Resolve and maps
 * its result into a PosTakingLayout.
 */
using System.Globalization;

namespace Garvora.Pos.Catalog;

/// <summary>Parity: resolve-layout.ts (v0.6.6). CSS px model.</summary>
public static partial class PosWebLayouts
{
    private static readonly PosWebLayoutKind[] Order =
        { PosWebLayoutKind.Split, PosWebLayoutKind.Bottom, PosWebLayoutKind.Drawer };

    public const int NowrapPx = 600;
    public const int CompactTicketMinPx = 360;
    public const int CompactMenuTiles = 4;
    public const double PhoneQBound = 6.6;

    private const int Hysteresis = 24;
    private const int GridPad = 24;
    private const double RowR = 1.35;
    private const double ChromeWideR = 7.5;
    private const double ChromeNarrowR = 16.0;
    private const double ChromeCompactR = 5.0;
    private const double MenuFractionMax = 0.55;
    private const double MenuFractionMin = 0.35;

    public const int HeaderNarrowPx = 544;
    public const int HeaderPad = 16;
    public const double PayGrow = 999.0;
    public const double HeaderGap = 8.0;
    public const int StopListLabelMenuPx = 768;

    /// <summary>
    /// Rounds halves upward like JavaScript Math.round, unlike Math.Round's default banker's
    /// rounding: 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    private static double JsRound(double x) => Math.Floor(x + 0.5);
    private static int Ceil(double x) => (int)Math.Ceiling(x);

    /// <summary>
    /// Null, NaN, infinities, zero and negative values all count as unknown.
    /// </summary>
    private static bool Known(double? q)
    {
        if (q is { } a && double.IsFinite(a)) return a > 0;
        return false;
    }

    /// <summary>
    /// Fraction of the available width used for the ticket column; Medium and any other value fall
    /// to 0.34.
    /// </summary>
    public static double Share(PosTicketWidth w) => w switch
    {
        PosTicketWidth.Narrow => 0.28,
        PosTicketWidth.Wide => 0.40,
        _ => 0.34,
    };

    public static double TokenK(PosUiScale s) => s == PosUiScale.Lg ? 1.1 : 1.0;

    /// <summary>
    /// When q is known, every size scales with q but keeps a floor, and physical lowers the floors.
    /// Example q=6, touch, Md: targetLower max(44,54)=54, targetUpper 72, gap 9, pad ceil(19.2)=20,
    /// chrome 21, row 27. Lg multiplies through Up, so 54 becomes ceil(59.4)=60.
    /// </summary>
    public static PosWebTokens Tokens(
        double? q,
        bool touch,
        PosUiScale uiScale = PosUiScale.Md,
        double? qUpperBound = null,
        bool physical = false)
    {
        double k = TokenK(uiScale);
        int Up(double w) => Ceil(w * k);

        double targetLower, targetUpper, gapQ, padQ, chromeQ, rowQ;
        if (Known(q))
        {
            double qq = q!.Value;
            int minFloor = physical ? 28 : 44;
            int minCap = physical && touch ? 36 : 48;
            targetLower = touch ? Math.Max(minFloor, Ceil(9.0 * qq)) : Math.Max(32, Ceil(7.0 * qq));
            targetUpper = Math.Max(minCap, Ceil(12.0 * qq));
            gapQ = Math.Max(8, Ceil(1.5 * qq));
            padQ = Math.Max(14, Ceil(3.2 * qq));
            chromeQ = Math.Max(HeaderPad, Ceil(3.5 * qq));
            rowQ = Math.Max(22, Ceil(4.5 * qq));
        }
        else
        {
            // Without q, touch screens use qUpperBound only to lift the targets above 56 and 72;
            // non-touch screens get fixed 32 and 48.
            double up = touch && Known(qUpperBound) ? qUpperBound!.Value : 0.0;
            targetLower = touch ? Math.Max(56, Ceil(9.0 * up)) : 32;
            targetUpper = touch ? Math.Max(72, Ceil(12.0 * up)) : 48;
            gapQ = 8;
            padQ = touch ? HeaderPad : 14;
            chromeQ = ChromeNarrowR;
            rowQ = 22;
        }

        int targetLower2 = Up(targetLower);
        int targetUpperScaled = Up(targetUpper);
        // Gap is only truncated; unlike the other tokens it is not multiplied by k.
        int gapScaled = (int)gapQ;
        int padScaled = Up(padQ);
        int chromeScaled = Up(chromeQ);
        int rowScaled = Up(rowQ);

        // Sm shrinks each token by a factor but never below a floor nor above its unscaled value.
        // Example touch, q=6: tightMin=42, JsRound(54*0.72)=39, so targetLower becomes min(54,
        // max(42,39))=42.
        if (uiScale == PosUiScale.Sm)
        {
            double phoneFloorQ = touch && Known(qUpperBound) ? qUpperBound!.Value : 0.0;
            double effectiveQ = Known(q) ? q!.Value : touch && phoneFloorQ > 0 ? phoneFloorQ : 0.0;
            int tightMin = touch ? Math.Max(40, Ceil(7.0 * effectiveQ)) : Math.Max(28, Ceil(5.5 * effectiveQ));
            int tightCap = touch ? Math.Max(52, Ceil(9.0 * effectiveQ)) : 40;
            targetLower2 = Math.Min(targetLower2, Math.Max(tightMin, (int)JsRound(targetLower2 * 0.72)));
            targetUpperScaled = Math.Min(targetUpperScaled, Math.Max(tightCap, (int)JsRound(targetUpperScaled * 0.72)));
            gapScaled = Math.Min(gapScaled, Math.Max(6, (int)JsRound(gapScaled * 0.85)));
            padScaled = Math.Min(padScaled, Math.Max(13, (int)JsRound(padScaled * 0.875)));
            chromeScaled = Math.Min(chromeScaled, Math.Max(14, (int)JsRound(chromeScaled * 0.875)));
            rowScaled = Math.Min(rowScaled, Math.Max(18, (int)JsRound(rowScaled * 0.85)));
        }

        // With the q=6 Md tokens: ceil(27*1.3)=36, plus 8, plus 72, plus 2*9, gives 134.
        int rowTarget = Ceil(rowScaled * 1.3) + 8 + targetUpperScaled + 2 * gapScaled;
        return new PosWebTokens(targetLower2, targetUpperScaled, gapScaled, padScaled, chromeScaled, rowScaled, rowTarget);
    }

    /// <summary>
    /// q=6 gives max(144,156)=156; with no q and R=40 it gives max(144,120)=144.
    /// </summary>
    public static int PhotoMinTile(double? q, int R) =>
        Ceil(Known(q) ? Math.Max(144.0, 26.0 * q!.Value) : Math.Max(144.0, 3.0 * R));

    /// <summary>
    /// Drawer always fits, so it is the last resort. Non-touch Split needs a fixed 1000x600
    /// whatever R is. Touch with known q compares size over q: q=6 at 1200x900 gives 200 and 150,
    /// so Split fits.
    /// </summary>
    private static bool Fits(PosWebLayoutKind kind, double? q, bool touch, int R, double w, double h)
    {
        if (kind == PosWebLayoutKind.Drawer) return true;
        if (!touch)
            return kind != PosWebLayoutKind.Split
                ? w >= Math.Max(700, 14 * R) && h >= 20 * R
                : w >= 1000 && h >= 600;
        if (Known(q))
        {
            double qq = q!.Value;
            return kind != PosWebLayoutKind.Split
                ? w >= 700 && w / qq >= 120 && h / qq >= 180
                : w >= 960 && w / qq >= 185 && h / qq >= 135;
        }

        return kind != PosWebLayoutKind.Split
            ? w >= Math.Max(700, 14 * R) && h >= 20 * R
            : w >= Math.Max(960, 21 * R) && h >= 15 * R;
    }

    /// <summary>
    /// Split must hold the minimum ticket, two minimum tiles, two gaps and 24px of padding across,
    /// plus the dock and six rows in height.
    /// </summary>
    private static bool ManualFits(PosWebLayoutKind kind, double w, double h, int ticketMin, int minTile, PosWebTokens t) =>
        kind switch
        {
            PosWebLayoutKind.Split => w >= ticketMin + t.Gap + 2 * minTile + t.Gap + 24 && h >= t.Dock + 6 * t.R,
            PosWebLayoutKind.Bottom => h >= t.Dock + 12 * t.R,
            _ => true,
        };

    /// <summary>
    /// q=6 gives (max(320,408), max(480,492)) = (408, 492).
    /// </summary>
    private static (int min, int max) TicketBounds(double? q, int R)
    {
        if (!Known(q)) return (Math.Max(320, 6 * R), Math.Max(480, 8 * R));
        return (
            Math.Max(320, (int)JsRound(68 * q!.Value)),
            Math.Max(480, (int)JsRound(82 * q!.Value)));
    }

    private static double SplitFullChrome(int R) => 7 * R + 150;

    /// <summary>
    /// Rows are floor((available height - chrome) / row height), clamped at zero; the 1e-6 keeps an
    /// exact fit from losing a row to floating-point error. Example Split, R=20, h=700, ticket
    /// under 600px: (700-320)/27=14.07, so 14 rows.
    /// </summary>
    public static int TicketRowsModel(
        PosWebLayoutKind kind,
        double h,
        int R,
        double ticketPx = 0,
        double? menuFraction = null,
        bool compact = false)
    {
        double rowHeight = RowR * R;
        if (kind == PosWebLayoutKind.Split)
        {
            double chrome = compact ? ChromeCompactR : ticketPx >= NowrapPx ? ChromeWideR : ChromeNarrowR;
            return Math.Max(0, (int)Math.Floor((h - chrome * R) / rowHeight + 1e-6));
        }

        if (kind == PosWebLayoutKind.Bottom)
        {
            // Bottom gives the ticket the height left after the menu fraction, 0.55 when none is
            // given.
            double mf = menuFraction ?? MenuFractionMax;
            return Math.Max(0, (int)Math.Floor(((1 - mf) * h - ChromeWideR * R) / rowHeight + 1e-6));
        }

        return Math.Max(0, (int)Math.Floor((h - ChromeWideR * R) / rowHeight + 1e-6));
    }

    /// <summary>
    /// Picks the menu's share of the height that still leaves room for minRows, clamped to
    /// 0.35..0.55. Example R=20, 8 rows, h=800: mustTicket=(7.5+10.8)*20=366, 1-366/800=0.5425.
    /// Null rows or non-positive h give 0.55.
    /// </summary>
    private static double BottomMenuFraction(double h, int R, int? minRows)
    {
        if (minRows is not { } rowsNeeded || h <= 0) return MenuFractionMax;
        double mustTicket = (ChromeWideR + rowsNeeded * RowR) * R;
        return Math.Min(MenuFractionMax, Math.Max(MenuFractionMin, 1 - mustTicket / h));
    }

    private static int SplitTicketPx(
        double width,
        PosTicketWidth tw,
        (int Min, int Max) bounds,
        int minTile,
        PosWebTokens t,
        bool rowsTarget,
        bool compact)
    {
        // Example width 1200, Medium, bounds (320,480): 0.34*1200=408.
        int ticketPx = (int)JsRound(Math.Min(Math.Max(Share(tw) * width, bounds.Min), bounds.Max));
        if (!rowsTarget || ticketPx >= NowrapPx) return ticketPx;
        double grid = GridPad + 2 * minTile + t.Gap;
        double lift = width - t.Gap - grid;
        // Widens toward NowrapPx as far as a two-tile grid still fits, never narrowing. With
        // minTile 144 and gap 9: grid 321, lift 870, cap=max(408, min(600,870))=600.
        int cap = Math.Max(ticketPx, (int)Math.Min(NowrapPx, JsRound(lift)));
        if (!compact) return cap;
        double MenuFor(int n) => n * minTile + (n - 1) * t.Gap + GridPad;
        // Compact mode keeps cap if three tiles still fit beside it; otherwise it aims to leave
        // four tiles plus ChromeNarrowR, nudged by the width preference, then clamps between
        // min(360,cap) and cap.
        if (width - cap - t.Gap >= MenuFor(CompactMenuTiles - 1)) return cap;
        double tight = width - t.Gap - MenuFor(CompactMenuTiles) - ChromeNarrowR;
        int pad = tw switch { PosTicketWidth.Narrow => -40, PosTicketWidth.Wide => 60, _ => 0 };
        double anchored = JsRound(tight + pad);
        return Math.Max(Math.Min(CompactTicketMinPx, cap), Math.Min(cap, (int)anchored));
    }

    /// <summary>
    /// Any mode other than Split, Bottom and Drawer gives null.
    /// </summary>
    private static PosWebLayoutKind? KindOf(PosLayoutMode m) => m switch
    {
        PosLayoutMode.Split => PosWebLayoutKind.Split,
        PosLayoutMode.Bottom => PosWebLayoutKind.Bottom,
        PosLayoutMode.Drawer => PosWebLayoutKind.Drawer,
        _ => null,
    };

    /// <summary>
    /// An expanded header always gives Rows; otherwise only a non-compact Split layout gets Split
    /// density and everything else gets Sheet.
    /// </summary>
    public static PosTicketHeaderDensity HeaderDensity(
        PosWebLayoutKind kind,
        bool ticketCompact,
        bool expandedHeader) =>
        !expandedHeader
            ? kind == PosWebLayoutKind.Split && !ticketCompact
                ? PosTicketHeaderDensity.Split
                : PosTicketHeaderDensity.Sheet
            : PosTicketHeaderDensity.Rows;

    public static bool StatusInline(PosTicketHeaderDensity d) => d != PosTicketHeaderDensity.Sheet;

    public static bool GuestsInline(PosTicketHeaderDensity d, double columnWidth)
    {
        if (d != PosTicketHeaderDensity.Sheet) return true;
        // The Sheet threshold is a column of at least 560px, 544 after subtracting 16.
        return columnWidth - ChromeNarrowR >= HeaderNarrowPx;
    }

    /// <summary>
    /// Save follows the commands only when commands exist and save fits after them, with half-pixel
    /// tolerance; otherwise it starts at 0. When pay cannot sit beside save, pay takes the full
    /// width and save stretches to the line's end. Spare width is split 1:999, so pay absorbs
    /// nearly all of it. Example width 500, commandsEnd 200, save 100, payMin 120, gap 8: spare 72,
    /// save 100.072, pay 191.928.
    /// </summary>
    public static PosDockFlow DockFlow(double width, double commandsEnd, double save, double payMin, double gap)
    {
        bool saveAfterCommands = commandsEnd > 0 && commandsEnd + save <= width + 0.5;
        double anchor = saveAfterCommands ? commandsEnd : 0;
        bool payBesideSave = anchor + save + gap + payMin <= width + 0.5;
        if (!payBesideSave)
            return new PosDockFlow(saveAfterCommands, false, anchor, Math.Max(save, width - anchor), Math.Max(payMin, width));
        double spare = Math.Max(0, width - anchor - save - gap - payMin);
        return new PosDockFlow(
            saveAfterCommands,
            true,
            anchor,
            save + spare / 1000.0,
            payMin + spare * PayGrow / 1000.0);
    }

    /// <summary>
    /// 240 for Split density; otherwise 144 when the column is at least 560px wide, else 44.
    /// </summary>
    public static double HeaderAnchorMin(PosTicketHeaderDensity d, double columnWidth) =>
        d == PosTicketHeaderDensity.Split
            ? 240
            : columnWidth - ChromeNarrowR >= HeaderNarrowPx
                ? 144
                : 44;

    /// <summary>
    /// Two passes: first sizes and assigns wrap lines, then lays each line out left to right. Grow
    /// items start at MinWidth, negative treated as 0; the others take max(Width, MinWidth); both
    /// are capped at width.
    /// </summary>
    public static IReadOnlyList<PosFlowPlace> HeaderFlow(IReadOnlyList<PosFlowItem> items, double width, double gap = 8.0)
    {
        var size = items.Select(i => i.Grow
                ? Math.Min(width, Math.Max(i.MinWidth, 0))
                : Math.Min(width, Math.Max(i.Width, i.MinWidth)))
            .ToArray();

        var line = new int[items.Count];
        int lineCount = 0;
        double cursor = 0;
        bool first = true;
        for (int i = 0; i < items.Count; i++)
        {
            // The first item on a line is never wrapped, so an item as wide as the line still gets
            // placed.
            if (!first && cursor + gap + size[i] > width + 0.5)
            {
                lineCount++;
                cursor = 0;
                first = true;
            }

            cursor += (first ? 0 : gap) + size[i];
            first = false;
            line[i] = lineCount;
        }

        var place = new PosFlowPlace[items.Count];
        for (int l = 0; l <= lineCount; l++)
        {
            var indices = Enumerable.Range(0, items.Count).Where(i => line[i] == l).ToList();
            if (indices.Count == 0) continue;
            double used = indices.Sum(i => size[i]) + gap * (indices.Count - 1);
            int growN = indices.Count(i => items[i].Grow);
            // Max(0, ...) stops the half-pixel overflow tolerance from producing negative growth.
            double grow = growN > 0 ? Math.Max(0, width - used) / growN : 0;
            double x = 0;
            foreach (int i in indices)
            {
                double w = size[i] + (items[i].Grow ? grow : 0);
                place[i] = new PosFlowPlace(l, x, w);
                x += w + gap;
            }
        }

        return place;
    }

    /// <summary>TS PosTakingGridProps / resolvePosWebLayout(inputFromGeometry).</summary>
    public static PosTakingLayout ForTaking(
        PosTakingGeometry g,
        double width,
        double height,
        PosWebLayoutEnv env,
        PosTicketPlacement? previous = null)
    {
        // One bad dimension replaces both, so the fallback is always the full 1024x768.
        bool finite = width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height);
        // Measured width/height may be 0 — fall back to a default viewport.
        double w = finite ? width : 1024;
        double h = finite ? height : 768;
        var prevKind = previous switch
        {
            PosTicketPlacement.Side => PosWebLayoutKind.Split,
            PosTicketPlacement.Bottom => PosWebLayoutKind.Bottom,
            PosTicketPlacement.Drawer => PosWebLayoutKind.Drawer,
            _ => (PosWebLayoutKind?)null,
        };
        var resolved = Resolve(new PosWebLayoutInput(
            w, h, env.Touch, env.Q, env.QSource, env.QUpperBound, env.MinTicketRows,
            g.LayoutMode, g.TicketWidth, g.UiScale, prevKind));

        // Any kind other than Split and Bottom becomes Drawer.
        var placement = resolved.Kind switch
        {
            PosWebLayoutKind.Split => PosTicketPlacement.Side,
            PosWebLayoutKind.Bottom => PosTicketPlacement.Bottom,
            _ => PosTicketPlacement.Drawer,
        };

        // Stores one minus the resolved fraction, rounded to four decimals, so 0.55 becomes 0.45;
        // with no fraction it uses 0.45 directly.
        double menuHeightFraction = resolved.MenuHeightFraction is { } mf
            ? Math.Round(1 - mf, 4)
            : 0.45;

        return new PosTakingLayout(
            placement,
            g.TicketSide,
            resolved.TicketPx,
            menuHeightFraction,
            g.LayoutMode,
            resolved.ManualFallback,
            g.UiScale.TokenScale())
        {
            TicketCompact = resolved.TicketCompact,
            MenuWidth = resolved.Kind == PosWebLayoutKind.Split ? resolved.MenuPx : 0,
        };
    }

    /// <summary>
    /// Only the stopList entry shows a label, and only when the menu is at least 768px wide.
    /// </summary>
    public static bool MenuBarLabel(string id, double menuWidth) =>
        id == "stopList" && menuWidth >= StopListLabelMenuPx;

    public static string MenuBarIcon(string id, string label, int badge)
    {
        // A badge of zero or less shows the icon alone; a positive badge follows a space and is
        // formatted invariantly.
        string icon = id == "openOrders" ? "📋" : Garvora.Pos.Taking.PosTicketBlocks.IconOnly(label);
        return badge > 0 ? $"{icon} {badge.ToString(CultureInfo.InvariantCulture)}" : icon;
    }
}
