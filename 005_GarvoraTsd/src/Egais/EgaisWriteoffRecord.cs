/*
 * Holds mark data and write-off items, each due one day after it was opened.
 */
namespace Garvora.Tsd.Egais;

public sealed record MarkInfo(string Mark, string F2RegId, string AlcCode, string Name, string Capacity);

public sealed record WriteoffItem(
    string Mark,
    string F2RegId,
    string AlcCode,
    string Name,
    long OpenedAt)
{
    public const long OpenTareWindowMs = 24L * 60 * 60 * 1000;

    /// <summary>
    /// OpenedAt 0 gives DueAt 86,400,000.
    /// </summary>
    public long DueAt => OpenedAt + OpenTareWindowMs;
}
