namespace Garvora.Core.Staff;

/// <summary>Reason a poll returned zero rows inside the caller's scope.</summary>
public enum StaffLocationsEmpty
{
    /// <summary>
    /// None means no empty-scope reason applies.
    /// </summary>
    None,
    /// <summary>Known scope, intersection is empty (OWN_ONLY without only_terminals is
    /// still NotAssigned unless only_terminals gives rows).</summary>
    NotAssigned,
    /// <summary>Scope could not be proven (network/probe); legacy-empty, must re-probe.</summary>
    Unavailable,
}
