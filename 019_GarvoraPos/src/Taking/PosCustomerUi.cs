/*
 * Holds the register's customer panel state as an immutable record changed through with-copies. By
 * default it is closed, on the "find" tab, with empty directory, debt and membership lists and no
 * card.
 */
using Garvora.Pos.Money;

namespace Garvora.Pos.Taking;

/// <summary>The register's customer state slot.</summary>
public sealed record PosCustomerUi
{
    public bool Open { get; init; }
    public string Tab { get; init; } = "find";
    public bool LoadingSources { get; init; }
    public IReadOnlyList<DirectoryGuest> Directory { get; init; } = [];
    public bool DirectoryOff { get; init; }
    public IReadOnlyList<DebtBalance> Debts { get; init; } = [];
    public IReadOnlyList<PosMembership> Memberships { get; init; } = [];
    public PosCustomerCard? Card { get; init; }
}
