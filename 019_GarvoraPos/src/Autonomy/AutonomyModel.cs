using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// A staff member for display; Name is null when it is not known.
public sealed record StaffRow(
    Garvora.Sync.Autonomy.Person Person,
    string? Name,
    string? RoleId,
    long Generation,
    bool Local);

/// A status line and the tone it is shown in.
public sealed record AutonomyLine(string Text, AutonomyTone Tone);
