/*
 * An immutable record of Id, Qty text, Name and Void flag, compared by value.
 */
namespace Garvora.Pos.Taking;

public sealed record PosOrderPreviewLine(string Id, string Qty, string Name, bool Void);
