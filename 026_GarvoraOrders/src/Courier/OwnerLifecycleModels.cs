namespace Garvora.Orders.Courier;

/// <summary>
/// Модель блока courierLifecycle: обязанность, попытки ожидания клиента, возвраты и история
/// приёмки, снимок заказа и команды.
/// </summary>
public static partial class OwnerLifecycle
{
    // --- модель ---

    public sealed record Attempt(
        string Id,
        string Reason,
        string? Note = null,
        string At = "",
        string? WaitUntil = null,
        string? Decision = null,
        string? DecisionId = null);

    public sealed record Return(
        string Id,
        string Reason,
        string? Note = null,
        string At = "",
        string? FromStatus = null,
        string HolderSub = "",
        string? HolderName = null,
        string TakenAt = "");

    /// <summary>
    /// Архивный возврат с отметкой приёмки и попытками своего назначения.</summary>
    public sealed record HistoryEntry(
        Return Ret,
        string? ReceiveId = null,
        string? ReceivedAt = null,
        string? Outcome = null,
        IReadOnlyList<Attempt>? Attempts = null)
    {
        /// <summary>
        /// Older entries may have no attempts list; this keeps AllAttemptsOf free of null checks.
        /// </summary>
        public IReadOnlyList<Attempt> AttemptsOrEmpty => Attempts ?? [];
    }

    /// <summary>
    /// HolderSub and TakenAt bind the block to one assignment, which Bound compares against
    /// courier.sub and courier.takenAt.
    /// </summary>
    public sealed record Block(
        string HolderSub,
        string TakenAt,
        string Phase,
        IReadOnlyList<Attempt> Attempts,
        Return? Ret,
        IReadOnlyList<HistoryEntry> History);

    /// <summary>
    /// Снимок заказа: <c>order.status</c>, <c>courier.*</c> (обязанность) и
    /// <c>courierLifecycle</c> (блок).
    /// </summary>
    public sealed record Canon(
        string? Status,
        string? CourierSub,
        string? CourierName,
        string? TakenAt,
        string? PickedUpAt,
        string? DeliveredAt,
        Block? Block);

    /// <summary>
    /// Команда жизненного цикла, подписанная назначением (holderSub, takenAt).
    /// </summary>
    public sealed record Command(
        string Type,
        string Id,
        string HolderSub,
        string TakenAt,
        string? AttemptId = null,
        string? ReturnId = null,
        string? Reason = null,
        string? Note = null,
        string? ToStatus = null);

    /// <summary>
    /// Derives from ArgumentException, so callers catching argument errors also catch malformed
    /// commands.
    /// </summary>
    public sealed class InvalidCommandException(string message) : ArgumentException(message);

    /// <summary>
    /// Исход команды: Confirmed / Rejected(code) / Pending.
    /// </summary>
    public abstract record Resolution
    {
        public sealed record Pending : Resolution;
        public sealed record Confirmed : Resolution;
        /// <summary>
        /// Code is one of no_open_return, stale_assignment, order_closed, return_open, attempt_open
        /// or no_open_attempt.
        /// </summary>
        public sealed record Rejected(string Code) : Resolution;
    }

    public enum VenueMode { None, InTransit, Unavailable, Returning }

    /// <summary>
    /// Представление обязанности для экрана заведения.
    /// </summary>
    public sealed record VenueView(
        VenueMode Mode,
        string HolderSub = "",
        string? HolderName = null,
        string TakenAt = "",
        string? WaitUntil = null,
        bool Overdue = false,
        bool Cancelled = false,
        string? AttemptId = null,
        string? ReturnId = null,
        string? ReturnReason = null)
    {
        /// <summary>Кнопки доступны не держателю; держатель — self-receive на возврате.</summary>
        public bool CanRetry(string? mySub) => Mode is VenueMode.Unavailable && !IsHolder(mySub);
        /// <summary>
        /// The holder check binds only to InTransit, so in Unavailable mode this is true for every
        /// caller.
        /// </summary>
        public bool CanReturnToVenue(string? mySub) => Mode is VenueMode.Unavailable or VenueMode.InTransit && !IsHolder(mySub);
        public bool CanReceive(string? mySub) => Mode is VenueMode.Returning && !IsHolder(mySub);
        public bool SelfReceive(string? mySub) => Mode is VenueMode.Returning && IsHolder(mySub);
        /// <summary>
        /// An empty or blank mySub is never the holder; the id is trimmed before comparing, and the
        /// comparison is case-sensitive.
        /// </summary>
        private bool IsHolder(string? mySub) => !string.IsNullOrWhiteSpace(mySub) && mySub!.Trim() == HolderSub;
    }

    /// <summary>
    /// Display phases of a sent command, kept separate from the Resolution that Resolve computes.
    /// </summary>
    public enum ActionPhase { Sending, Waiting, Unconfirmed, Unknown, Rejected }

    /// <summary>Визуальное состояние строки действия: тип команды, фаза и код отказа.</summary>
    public sealed record ActionState(string Type, ActionPhase Phase, string? RejectCode = null);
}
