namespace Garvora.Pos.Display;

/// <summary>
/// Экран кассы в координатах виртуального рабочего стола: X и Y могут быть
/// отрицательными, второй монитор часто правее или выше нуля.
/// </summary>
public sealed record PosMonitor(string Id, int X, int Y, int Width, int Height, bool Primary, bool Touch = false)
{
    public int CenterX => X + Width / 2;
    public int CenterY => Y + Height / 2;
    /// <summary>
    /// The right and bottom edges are exclusive, so a point on a shared border belongs to one
    /// monitor only.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
}
