/*
 * Immutable snapshot of the debt screen: records, guest directory, limit, approval right and busy,
 * error and confirm text; init-only properties make changes produce copies.
 */
using Garvora.Sync;

namespace Garvora.Pos.Money;

public sealed record DebtUiState
{
    public bool Loading { get; init; }
    public IReadOnlyList<DebtRecord> Records { get; init; } = [];
    public IReadOnlyList<DirectoryGuest> Directory { get; init; } = [];
    public long? LimitMinor { get; init; }
    public bool? CanApprove { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public string? Confirm { get; init; }
}
