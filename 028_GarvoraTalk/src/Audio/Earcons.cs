/*
 * Declares the four sound cues a session can trigger. SilentEarcons implements them as no-ops and
 * is shared through one static instance.
 */
namespace Garvora.Talk.Audio;

public interface IEarcons
{
    void Listening();
    void Thinking();
    void FollowUp();
    void Error();

    /// <summary>
    /// This default method does nothing, so implementers such as SilentEarcons need not define it.
    /// </summary>
    void Release() { }
}

/// <summary>No-op implementation.</summary>
public sealed class SilentEarcons : IEarcons
{
    public static readonly SilentEarcons Instance = new();
    public void Listening() { }
    public void Thinking() { }
    public void FollowUp() { }
    public void Error() { }
}
