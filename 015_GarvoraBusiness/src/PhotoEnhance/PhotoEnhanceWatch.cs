/*
 * Models the watch events for a job: an update, an offline change, or a problem.
 */
namespace Garvora.Business.PhotoEnhance;

public abstract record PhotoEnhanceWatch
{
    /// <summary>
    /// Private, so only the nested records can derive.
    /// </summary>
    private PhotoEnhanceWatch()
    {
    }

    public sealed record Update(PhotoEnhanceJob Job) : PhotoEnhanceWatch;
    public sealed record Offline(bool IsOffline) : PhotoEnhanceWatch;
    public sealed record Problem(PhotoEnhanceProblem Value) : PhotoEnhanceWatch;
}
