using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// <summary>The Roles/Staff view's data shape — a new shape needs an experience-spec story first.</summary>
public sealed record StaffRow(Person Person, string? Name, string? RoleId, long Generation, bool Local);
