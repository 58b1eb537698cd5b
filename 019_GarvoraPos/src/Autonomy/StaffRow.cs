using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// <summary>The Roles/Staff view's data shape — a new shape needs an experience-spec story first. POS.md §A.6.4.3, Ca(5).</summary>
public sealed record StaffRow(Person Person, string? Name, string? RoleId, long Generation, bool Local);
