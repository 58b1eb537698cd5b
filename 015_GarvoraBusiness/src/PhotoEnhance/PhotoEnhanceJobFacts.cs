/*
 * Answers questions about a job from its state string, mostly through the contract's job-state
 * lookup.
 */
namespace Garvora.Business.PhotoEnhance;

public static class PhotoEnhanceJobFacts
{
    public static bool IsTerminal(string? state) =>
        state is not null && PhotoEnhanceContractData.JobState(state)?.Terminal == true;

    /// <summary>
    /// When the lookup yields no entry, the stage is "processing".
    /// </summary>
    public static string Stage(string? state) =>
        PhotoEnhanceContractData.JobState(state)?.Stage ?? "processing";

    /// <summary>
    /// Only a ready job's newest result counts; any other job gives null.
    /// </summary>
    public static PhotoEnhanceVersion? LatestResult(PhotoEnhanceJob job) =>
        job is { State: "ready", Results.Count: > 0 } ? job.Results[^1] : null;
}
