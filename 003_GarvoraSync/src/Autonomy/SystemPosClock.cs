/*
 * Gives wall time as UTC Unix milliseconds and takes monotonic time and the boot id from
 * OsBootClock; Instance is a shared ready-made instance.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>Platform clock.</summary>
public sealed class SystemPosClock : IPosClock
{
    public long WallMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public long MonoMs() => OsBootClock.MonoMs();

    public string BootId() => OsBootClock.BootId();

    public SystemPosClock() { }
    public static readonly SystemPosClock Instance = new();
}
