using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// <summary>One line of authority-exchange outcome copy, paired with its tone. POS.md §A.5.2.5.</summary>
public sealed record AutonomyLine(string Text, AutonomyTone Tone);
