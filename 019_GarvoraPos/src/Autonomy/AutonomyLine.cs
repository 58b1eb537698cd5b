using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// <summary>One line of authority-exchange outcome copy, paired with its tone.</summary>
public sealed record AutonomyLine(string Text, AutonomyTone Tone);
