/*
 * Holds the latest scale reading and connection state, fed in through OnRead and OnRoster with
 * caller-supplied millisecond timestamps. Link, Grams, Stable and CanConfirm all derive from
 * whether that reading is still fresh. AutoDue must be polled repeatedly: it restarts a hold timer
 * whenever the confirmable weight changes, and after AutoHoldMs of an unchanged weight it returns
 * the kilograms once and sets Fired. NextPollMs slows polling while the scale is missing or
 * reported disconnected.
 */
namespace Garvora.Pos.Scale;

// PosWeighSession — the pure live-weigh state machine behind the
// weigh sheet's automatic capture.
public sealed class PosWeighSession
{
    public const int PollMs = 400;
    public const int IdlePollMs = 2000;
    public const int RosterMs = 3000;
    public const int FreshMs = 1500;
    public const int AutoHoldMs = 1200;
    public const int MaxGrams = 999_999;

    public ScaleReading? Reading { get; private set; }
    public bool Missing { get; private set; }
    public bool? RosterConnected { get; private set; }
    public bool Auto { get; set; }
    public bool ManualTouched { get; set; }
    public bool Fired { get; private set; }

    public void OnRead(ScaleRead read, long nowMs)
    {
        if (read is ScaleRead.Weight w)
        {
            Reading = w.Reading;
            _readAt = nowMs;
            // Any non-weight result keeps the old Reading but sets Missing, which is enough to
            // make Fresh false.
            Missing = false;
        }
        else Missing = true;
    }

    public void OnRoster(string scaleState)
    {
        // A null or empty state means unknown connectivity, which the other checks treat like
        // connected.
        RosterConnected = scaleState switch
        {
            null or "" => null,
            "connected" or "warning" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Example: a reading taken at 10000 stays fresh through 11500 and goes stale at 11501.
    /// </summary>
    public bool Fresh(long nowMs) =>
        Reading is not null && !Missing && RosterConnected != false
        && nowMs - _readAt <= FreshMs;

    public ScaleLink Link(long nowMs)
    {
        if (Fresh(nowMs)) return ScaleLink.Live;
        // Searching only applies before any weight has ever arrived; after that, a lost reading
        // shows NoScale.
        return Reading is null && !Missing && RosterConnected != false
            ? ScaleLink.Searching
            : ScaleLink.NoScale;
    }

    public int Grams(long nowMs) => Fresh(nowMs) ? Reading!.Value.Grams : 0;

    public bool Stable(long nowMs) => Fresh(nowMs) && Reading!.Value.Stable;

    public bool CanConfirm(long nowMs)
    {
        if (!Stable(nowMs)) return false;
        var g = Reading!.Value.Grams;
        // A zero weight or anything above 999999 g cannot be confirmed, even when stable.
        return g > 0 && g <= MaxGrams;
    }

    public double? ConfirmKg(long nowMs) => CanConfirm(nowMs) ? Reading!.Value.Grams / 1000.0 : null;

    public bool AutoArmed(long nowMs) => Auto && !ManualTouched && !Fired && CanConfirm(nowMs);

    public double? AutoDue(long nowMs)
    {
        if (!AutoArmed(nowMs))
        {
            // Clearing the key means any interruption restarts the full hold on the next armed
            // call.
            _armedKey = null;
            return null;
        }
        var key = (Reading!.Value.Grams, Reading.Value.Stable);
        if (_armedKey != key)
        {
            _armedKey = key;
            _armedAt = nowMs;
            return null;
        }
        // Example: armed at 5000 on 1250 g, it returns null until 6200, then 1.25.
        if (nowMs - _armedAt < AutoHoldMs) return null;
        Fired = true;
        return key.Grams / 1000.0;
    }

    public int NextPollMs() => !Missing && RosterConnected != false ? PollMs : IdlePollMs;

    private long _armedAt;
    private long _readAt = long.MinValue;
    private (int grams, bool stable)? _armedKey;
}
