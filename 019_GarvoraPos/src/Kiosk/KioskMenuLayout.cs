namespace Garvora.Pos.Kiosk;

/// <summary>
/// How the kiosk menu lays out: whether the cart is a side panel, the fixed
/// number of category columns if any, and the minimum tile width in dp.
/// </summary>
public sealed record KioskMenuLayout(bool SideCart, int? FixedColumns, int MinTileDp);
