using System;
using System.Collections.Generic;

namespace Garvora.Pos.DaySummary;

/// <summary>Результат загрузки квитанций для итога дня: <paramref name="Stale"/> —
/// данные устарели, <paramref name="Failed"/> — загрузка не удалась.</summary>
public sealed record DaySummaryLoad(
    IReadOnlyList<Money.Receipt>? Receipts,   // null — данных нет.
    bool Stale,
    DateTimeOffset At,
    bool Failed)
{
    /// <summary>
    /// A failed load carries no receipts and is not marked stale; At keeps the attempt time.
    /// </summary>
    public static DaySummaryLoad Error(DateTimeOffset at) =>
        new(null, false, at, true);
}
