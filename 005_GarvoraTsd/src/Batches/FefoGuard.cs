
namespace Garvora.Tsd.Batches;

/// <summary>
/// Реакция TSD на FEFO-вердикт (`Fefo`): вердикт по партиям и политике из снапшота
/// (`SnapLots`, `FefoPolicies`) и подсказка оператору (`FefoHint`).
/// </summary>
public static class FefoGuard
{
    /// <summary>Вердикт (`Fefo.Check`) по партиям и настройкам снапшота. `nowMs` —
    /// мс-таймстемп момента решения, по умолчанию — сейчас.</summary>
    public static FefoVerdict Check(TsdOperationKind kind, string? productId, string? lot, string? expiry,
        SnapshotMeta? meta, long? nowMs = null, TimeZoneInfo? zone = null)
        => Fefo.Check(kind, productId, lot, expiry, SnapLots.ParseCached(meta?.LotsJson), FefoPolicies.Of(meta?.Settings),
            nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), zone);

    /// <summary>Вердикт → подсказка оператору: строгий вердикт — блокирующий вид, иначе —
    /// предупреждение; прочие вердикты — без подсказки (null).</summary>
    public static FefoHint? Hint(FefoVerdict v, TimeZoneInfo? zone = null) => v switch
    {
        FefoVerdict.Next next => new FefoHint(next.Writeoff ? FefoHintKind.WriteoffNext : FefoHintKind.FefoNext,
            next.Lot.LotCode, LotClock.LastDay(next.Lot, zone), false),
        FefoVerdict.Earlier earlier => new FefoHint(earlier.Strict ? FefoHintKind.FefoStrict : FefoHintKind.FefoEarlier,
            earlier.First.LotCode, LotClock.LastDay(earlier.First, zone), Warning: true),
        FefoVerdict.Expired expired => new FefoHint(expired.Strict ? FefoHintKind.ExpiredShipStrict : FefoHintKind.ExpiredShip, null, null, Warning: true),
        _ => null,
    };
}
