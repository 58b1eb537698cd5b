/*
 * Holds one line of print text with optional alignment, plus bold, big and rule flags that default
 * to false.
 */
namespace Garvora.Pos.Print;

public sealed record PrintMarkupLine(
    string Text,
    string? Align = null,
    bool Bold = false,
    bool Big = false,
    bool Rule = false);
