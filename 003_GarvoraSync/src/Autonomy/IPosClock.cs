namespace Garvora.Sync.Autonomy;

/// <summary>Wall clock, monotonic clock and boot identity of the POS.</summary>
public interface IPosClock
{
    /// <summary>
    /// Wall time can jump; monotonic time, together with the boot id, detects clock rollback within
    /// one boot.
    /// </summary>
    long WallMs();
    long MonoMs();
    string BootId();
}
