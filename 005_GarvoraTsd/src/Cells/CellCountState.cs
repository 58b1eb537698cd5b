namespace Garvora.Tsd.Cells;

/// Состояние сессии каунта по зонам.
public sealed record CellCountState
{
    public string SessionId { get; init; } = null!;
    /// <summary>
    /// Rows are expected to follow this order, because Next walks Rows in sequence.
    /// </summary>
    public IReadOnlyList<string> Cells { get; init; } = Array.Empty<string>();   // зоны сессии в порядке обхода (плановая очередь)
    public IReadOnlyList<CellCountRow> Rows { get; init; } = Array.Empty<CellCountRow>();
    public string? Current { get; set; }                                        // активная зона
    public CellsView Start { get; init; } = new CellsView();                     // снапшот на момент входа (источник «Ожидалось»)
    public long StartAtMs { get; init; }                                         // момент входа в каунт

    public int DoneCount => Rows.Count(r => r.Done);
    /// <summary>
    /// An empty session is never all done, so it cannot finish without zones.
    /// </summary>
    public bool AllDone => Rows.Count > 0 && Rows.All(r => r.Done);
    /// <summary>
    /// Lookup uses ordinal equality; an unknown code returns null.
    /// </summary>
    public CellCountRow? Row(string code) => Rows.FirstOrDefault(r => r.Code == code);
}
