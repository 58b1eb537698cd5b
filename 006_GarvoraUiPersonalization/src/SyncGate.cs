namespace Garvora.UiPersonalization;

/// <summary>The one rule that decides whether NativeSync applies to this app right now.
/// A pure function of the current signals, recomputed on every change of any of
/// them and nothing cached, so a sign-out without a page navigation flips the gate as soon
/// as the signal reaches here — if it did not, a second account would pick up the previous
/// one's preferences, the exact defect the delivered signals above are in place to prevent.</summary>
public static class SyncGate
{
    public sealed record Input(
        bool FeatureEnabled,
        bool OptedIn,
        PrefIdentity? Identity,
        bool IdentityConfirmed,
        bool Online,
        string App,
        // A page offering native sync passes true. Left out, the gate blocks on
        // not-served app — remote settings must not load behind a page with no on-change
        // refetch and no save point.
        bool NativeSync = false);

    /// <summary>Precedence is fixed: a missing identity outranks a not-served app outranks
    /// offline. <paramref name="Identity"/> is the signal piece, never the cached session
    /// id, so a cached (possibly another account's) id cannot pass this gate, and even one
    /// that passed would be refused as a remote id by the key itself.
    /// <c>IdentityConfirmed</c> makes this evaluate every time; without it
    /// the id-equality short-circuit would reopen the gate between two OAuth period-2
    /// callbacks that carry the same id but a different binding.</summary>
    public static State Evaluate(Input i)
    {
        // Checked before identity, so a signed-out user with sync off or not opted in gets
        // LocalOnly rather than a Blocked refusal.
        if (!i.FeatureEnabled || !i.OptedIn) return new State.LocalOnly();
        var id = i.Identity;
        // Null is tested first, so IsAnonymous and ActorId are never read on a missing identity.
        // Any one of the four failures yields the same IdentityRequired problem.
        if (id is null || id.IsAnonymous || !i.IdentityConfirmed || !PrefKeys.IsSubject(id.ActorId))
            return new State.Blocked(new UiProblem(ProblemCode.IdentityRequired));
        if (!PrefContract.Served(i.App, i.NativeSync)) return new State.Blocked(new UiProblem(ProblemCode.AppNotServed));
        // Tested last, so an offline device with no identity reports IdentityRequired, not
        // Offline.
        if (!i.Online) return new State.Blocked(new UiProblem(ProblemCode.Offline));
        // Carries the same identity instance that passed every check above, never null.
        return new State.Ready(id);
    }

    /// <summary>The gate's resting states. <see cref="Blocked"/> names why, carrying the
    /// identical <see cref="UiProblem"/> the route refusals use so a page states a gated
    /// state and a remote failure the same way.</summary>
    public abstract record State
    {
        /// <summary>Local-only, and not a Blocked: local mode is the default, not a refusal.</summary>
        public sealed record LocalOnly : State;
        public sealed record Blocked(UiProblem Problem) : State;
        public sealed record Ready(PrefIdentity Identity) : State;
    }
}
