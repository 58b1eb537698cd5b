/*
 * Immutable layout result: chosen kind, design tokens, ticket and menu pixel sizes, compactness
 * and minimum tile size.
 */
namespace Garvora.Pos.Catalog;

public sealed record PosWebLayout(
    PosWebLayoutKind Kind,
    bool             ManualFallback,
    PosWebTokens     Tokens,
    double           TicketPx,
    double           MenuPx,
    double?          MenuHeightFraction,
    bool             TicketCompact,
    int              MinTile);
