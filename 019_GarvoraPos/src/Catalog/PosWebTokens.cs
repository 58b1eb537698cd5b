namespace Garvora.Pos.Catalog;

/// <summary>
/// Image-card geometry tokens handed to the web theme.
/// </summary>
public sealed record PosWebTokens(int R, int P, int Gap, int Font, int PriceFont, int TotalFont, int Dock);
