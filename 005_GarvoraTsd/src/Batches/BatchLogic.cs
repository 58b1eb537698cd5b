/*
 * Enums for batch expiry handling: FEFO policy levels, hint kinds, expiry filters and a per-lot
 * urgency scale.
 */
namespace Garvora.Tsd.Batches;

public enum FefoPolicy
{
    Off,
    Soft,
    Strict,
}

public enum FefoHintKind
{
    FefoNext,
    WriteoffNext,
    FefoEarlier,
    FefoStrict,
    ExpiredShip,
    ExpiredShipStrict,
}

public enum ExpiryFilter
{
    All,
    Expired,
    Today,
    Soon,
}

public enum LotUrgency
{
    Expired,
    Today,
    Soon,
    Ok,
    Undated,
}
