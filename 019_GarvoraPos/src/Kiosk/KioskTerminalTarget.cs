using Garvora.Pos.Card;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// Результат разрешения терминала для кассового киоска: есть готовый <see cref="Ready"/>,
/// кандидатов нет (<see cref="None"/>), нет конкретного выбора
/// (<see cref="Missing"/>), неоднозначен (<see cref="Ambiguous"/>) или недоступен (<see cref="Unreachable"/>).
/// </summary>
public abstract record KioskTerminalTarget
{
    /// <summary>
    /// A private constructor allows only the nested records to derive, so the set of outcomes is
    /// closed.
    /// </summary>
    private KioskTerminalTarget()
    {
    }

    /// <summary>
    /// Терминал найден и готов к работе.
    /// </summary>
    public sealed record Ready(BridgeTerminalDevice Device, TerminalInfo Info, KioskTerminalSource Source)
        : KioskTerminalTarget;

    /// <summary>
    /// Терминал не найден для явно заданного/выученного идентификатора.
    /// </summary>
    public sealed record Missing(string DeviceId, KioskTerminalSource Source) : KioskTerminalTarget;

    /// <summary>
    /// Терминал недоступен: причина, при необходимости — конкретный терминал
    /// (<paramref name="DeviceId"/>) и источник его выбора.
    /// </summary>
    public sealed record Unreachable(string Reason, string? DeviceId = null, KioskTerminalSource? Source = null)
        : KioskTerminalTarget;

    /// <summary>
    /// Обнаружение не дало ни одного кандидата.
    /// </summary>
    public sealed record None : KioskTerminalTarget
    {
        /// <summary>
        /// Shared instance; None has no fields, so all instances compare equal anyway.
        /// </summary>
        public static readonly None Instance = new();
    }

    /// <summary>
    /// Кандидатов несколько, выбор неоднозначен.
    /// </summary>
    public sealed record Ambiguous(IReadOnlyList<BridgeTerminalDevice> Candidates) : KioskTerminalTarget
    {
        /// <summary>
        /// Compares candidates element by element and in order, instead of the default record
        /// equality that would compare only the list reference; the same devices in a different
        /// order are unequal.
        /// </summary>
        public bool Equals(Ambiguous? other)
            => other is not null && Candidates.SequenceEqual(other.Candidates);

        /// <summary>
        /// Count stays consistent with SequenceEqual, because equal sequences always have equal
        /// lengths.
        /// </summary>
        public override int GetHashCode() => Candidates.Count;
    }
}
