/*
 * Declares the cutting message kinds and a backend that loads bases and posts a draft together
 * with its attempt.
 */
namespace Garvora.Tsd.Cutting;

public enum CutMessageKind
{
    Posted,
    Forbidden,
    NotFound,
    Plan,
    NeedsNetwork,
    Failed,
}

public interface ICuttingBackend
{
    Task<TsdApiResult<CutBases>> BasesAsync();
    Task<TsdApiResult<CutPostResult>> PostAsync(CutDraft draft, CutAttempt attempt);
}
