using System;

namespace Garvora.Pos.Catalog;

/// <summary>Item‑line sizing for the billed right‑dock — `pos_ticket` shows one row per bill item, sized so it always fits.
/// Compactness asks the renderer for padding / font one notch down / price wrapping, never for a cap.</summary>
public static class PosTicketLines
{
    /// <summary>Compact when the column itself was squeezed to the floor, when the user chose the compact tile density, or when the
    /// terminal scale is the small one.</summary>
    public static bool Compact(PosViewSettings view, bool columnCompact) =>
        columnCompact || view.TileLook.Density == PosTileDensity.Compact || view.Geometry.UiScale == PosUiScale.Sm;

    /// <summary>The per‑line target height: the terminal's tile height (normal step), capped at 40 dip.</summary>
    public static double TargetDip(double normalStep) => Math.Min(normalStep, 40d);
}
