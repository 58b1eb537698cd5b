/*
 * Immutable records hold the receipts flyout state, the signed-in operator, paged receipt history
 * and refund context. ReceiptRefundContext derives its values from one sale and its linked
 * receipts.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvora.Pos.Permissions;

namespace Garvora.Pos.Money;

/// <summary>
/// Live flyout state.
/// </summary>
public sealed record ReceiptsUiState
{
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a new state never starts with a null receipt list.
    /// </summary>
    public IReadOnlyList<Receipt> Receipts { get; init; } = [];
    public Receipt? RefundTarget { get; init; }
    /// <summary>
    /// New state starts in refund mode.
    /// </summary>
    public RefundMode RefundMode { get; init; } = RefundMode.Refund;
    public string? Error { get; init; }
    public string? Message { get; init; }
    public string? Warning { get; init; }
    public IReadOnlyList<Garvora.Pos.Sync.RefundSaga> Unfinished { get; init; }
        = System.Array.Empty<Garvora.Pos.Sync.RefundSaga>();
}

public sealed record OperatorUiState(
    PinOperator? Operator = null,
    RolePermissions? Permissions = null);

/// <summary>
/// Pairs one receipt with its refund status for receipt-history rows. Status is
/// optional.
/// </summary>
public sealed record ReceiptSummary(Receipt Receipt, RefundState? Refund);

/// <summary>
/// Members are internal, so code outside the assembly can pass a cursor back but cannot read or set
/// its position.
/// </summary>
public sealed record ReceiptPageCursor
{
    internal ReceiptFilter Filter { get; init; } = new();
    internal bool Exact { get; init; }
    internal int Number { get; init; }
    internal string Id { get; init; } = "";
}

public sealed record ReceiptPage(
    IReadOnlyList<ReceiptSummary> Items,
    ReceiptPageCursor Next,
    int Scanned);

public sealed record ReceiptRefundContext(
    Receipt Sale,
    IReadOnlyList<Receipt> Linked)
{
    /// <summary>
    /// The sale always comes first, followed by the linked receipts in their given order.
    /// </summary>
    public IReadOnlyList<Receipt> Basis => [Sale, .. Linked];
    /// <summary>
    /// Expression-bodied, so Remaining and State are recomputed by ReceiptsMath on every read.
    /// </summary>
    public IReadOnlyDictionary<int, double> Remaining =>
        ReceiptsMath.RemainingByLine(Sale, Linked);
    public RefundState State => ReceiptsMath.RefundStateOf(Sale, Linked);
}
