using System.Threading;
using System.Threading.Tasks;

namespace Garvora.UiPersonalization;

/// The personalization answer read off the wire.
public abstract record TransportResult
{
    public sealed record Document(EnvelopeRead Read, string? ETag) : TransportResult;

    /// <summary>
    /// Of returns null for this, as it does for a Document whose read is not rejected as
    /// schema_unsupported.
    /// </summary>
    public sealed record NotModified : TransportResult;

    public sealed record Failed(int Status, string Code) : TransportResult
    {
        /// <summary>
        /// Recomputed from Status on every read. A class that Of does not list yields no problem.
        /// </summary>
        public ResponseClass Class => DeviceQueue.Classify(Status);
    }

    /// No round-trip happened.
    public sealed record Offline : TransportResult;
}

/// The fail-closed transport: it completes, it never throws, and answers
/// every call with the same app_not_served failure. Nothing on this type
/// reaches the network.
public sealed class UnservedTransport : IPreferencesTransport
{
    /// <summary>
    /// UiProblem.Of matches this code before classifying by status, so this 400 becomes
    /// AppNotServed rather than whatever class 400 would map to.
    /// </summary>
    public const string AppNotServed = "app_not_served";

    /// <summary>
    /// Returns an already-completed task without reading its arguments, so cancelling the token has
    /// no effect.
    /// </summary>
    public Task<TransportResult> GetAsync(
        PrefIdentity identity, string document, string? ifNoneMatch = null, CancellationToken ct = default)
        => Task.FromResult<TransportResult>(
            new TransportResult.Failed(400, AppNotServed));

    public Task<TransportResult> PatchAsync(
        PrefIdentity identity, string document, string patchJson, string ifMatch, CancellationToken ct = default)
        => Task.FromResult<TransportResult>(
            new TransportResult.Failed(400, AppNotServed));
}

/// A problem with a fix attached, so a presenter cannot render a problem
/// without offering the fix it owes: no silent dead end. A failure that
/// cannot be classified yields no problem at all.
public sealed record UiProblem(ProblemCode Code)
{
    /// <summary>
    /// Only these codes carry a fix. AppNotServed falls to None, so the presenter has no sign-in,
    /// retry or update to offer for it.
    /// </summary>
    public ProblemFix Fix => Code switch
    {
        ProblemCode.IdentityRequired or ProblemCode.Denied => ProblemFix.SignIn,
        ProblemCode.Offline or ProblemCode.Conflict => ProblemFix.Retry,
        ProblemCode.SchemaUnsupported => ProblemFix.UpdateApp,
        _ => ProblemFix.None
    };

    /// `null` when the result is not a problem at all.
    public static UiProblem? Of(TransportResult result) => result switch
    {
        TransportResult.Document { Read: EnvelopeRead.Rejected { Code: "schema_unsupported" } }
            => new UiProblem(ProblemCode.SchemaUnsupported),
        TransportResult.Offline
            => new UiProblem(ProblemCode.Offline),
        TransportResult.Failed { Code: UnservedTransport.AppNotServed }
            => new UiProblem(ProblemCode.AppNotServed),
        TransportResult.Failed f => f.Class switch
        {
            ResponseClass.Denied => new UiProblem(ProblemCode.Denied),
            ResponseClass.Rebase or ResponseClass.Conflict => new UiProblem(ProblemCode.Conflict),
            ResponseClass.Retry => new UiProblem(ProblemCode.Offline),
            _ => null
        },
        _ => null
    };
}
