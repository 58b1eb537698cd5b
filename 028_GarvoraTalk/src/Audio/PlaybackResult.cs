/*
 * Outcomes of playback: done, stopped, or barged in at a millisecond time. Done and Stopped carry
 * no data, so each is one shared instance.
 */
namespace Garvora.Talk.Audio;

public abstract record PlaybackResult
{
    public sealed record DoneResult : PlaybackResult;
    public sealed record StoppedResult : PlaybackResult;
    public sealed record BargedIn(long AtMs) : PlaybackResult;

    public static readonly PlaybackResult Done = new DoneResult();
    public static readonly PlaybackResult Stopped = new StoppedResult();
}
