using System.Collections.Generic;

namespace Garvora.Tsd.Shell;

/// <summary>The shell's FSM phase — the single source of truth for "what is the terminal
/// doing right now?". A closed record hierarchy (JZ-01) instead of
/// <see cref="Garvora.Scan.TsdUiState"/>'s untyped string — <see cref="TsdShellController"/>
/// switches on these exhaustively, so a missed case is a compile warning rather than a
/// screen left half-built (D-16). Orthogonal to <see cref="TsdShellState"/> (the legibility
/// projection): phase drives which FSM branch runs; the state text just paints it.</summary>
public abstract record TsdPhase
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive from
    /// TsdPhase, so a switch over them can cover every phase. Adding a phase means adding a nested
    /// record here and a case wherever phases are switched on.
    /// </summary>
    private TsdPhase() { }

    /// <summary>The opening phase — reading prefs and probing for a connectable host.</summary>
    public sealed record Loading : TsdPhase;

    /// <summary>No session — showing the sign-in form.</summary>
    public sealed record SignedOut : TsdPhase;

    /// <summary>The last sign-in was rejected by policy (D-29) — showing the reason inline.
    /// Distinct from <see cref="SignedOut"/> and from <see cref="Failed"/>: this is a
    /// verdict, not a connectivity problem, so it isn't retried.</summary>
    public sealed record NoAccess(string Code) : TsdPhase;

    /// <summary>Signed in against a host that can't be reached.</summary>
    public sealed record Failed(bool Offline) : TsdPhase;

    /// <summary>Warehouse-only tenant (D-2) — the user picks which one to work in before a
    /// session can be built.</summary>
    public sealed record PickWarehouse(IReadOnlyList<TsdWarehouse> Warehouses) : TsdPhase;

    /// <summary>Signed in and a screen is up.</summary>
    public sealed record Ready(TsdWarehouse Warehouse, TsdSessionClient.Who Who, string Scope)
        : TsdPhase;
}

/// <summary>A shell-level user-facing notice (error / empty / connectivity). A data record so
/// client+shell logic is testable (C-16) and the verifier sees the code (C-19); the shell
/// resolves <see cref="Kind"/> against the active message table and formats <see cref="Arg"/>
/// into that template.</summary>
public sealed record TsdShellNotice(TsdShellNoticeKind Kind, string Arg = null);

/// <summary>A resolved document + task link (D-13/D-35) — proof the cache holds the
/// warehouse's task set and that the chosen item is one of its open lines, so a scanned
/// label stamps a <c>TaskId</c> through orphan detection instead of bypassing it (C-4).</summary>
public sealed record TsdTaskLink(string WarehouseId, string TaskId);
