/*
 * Holds an immutable snapshot of the receipts screen, where init-only properties mean each change
 * produces a new instance.
 */
using Garvora.Pos.Sync;

namespace Garvora.Pos.Money;

public sealed record ReceiptsUiState
{
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    /// <summary>
    /// Stays null until a list is set, unlike Unfinished, which starts as an empty array and can be
    /// enumerated without a null check.
    /// </summary>
    public IReadOnlyList<Receipt>? Receipts { get; init; }
    public Receipt? RefundTarget { get; init; }   // 환불 대상 원영수증 — refund target receipt
    public RefundMode RefundMode { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    public string? Warning { get; init; }
    /// <summary>진행중 환불(사가) — unfinished refund sagas.</summary>
    public IReadOnlyList<RefundSaga> Unfinished { get; init; } = Array.Empty<RefundSaga>();
}
