/*
 * Models a talk session's states as records: idle, listening with partial text, thinking,
 * speaking, follow-up until a time, and failed with a code.
 */
namespace Garvora.Talk.Session;

public abstract record TalkState
{
    public sealed record IdleState : TalkState;
    public sealed record Listening(string Partial) : TalkState;
    public sealed record ThinkingState : TalkState;
    public sealed record Speaking(string Spoken, string Full, IReadOnlyList<string> Sources) : TalkState
    {
        /// <summary>
        /// Compares Sources element by element. Default record equality would compare list
        /// references, so two states with equal contents would differ.
        /// </summary>
        public bool Equals(Speaking? other) =>
            other is not null
            && Spoken == other.Spoken
            && Full == other.Full
            && Sources.SequenceEqual(other.Sources);

        /// <summary>
        /// Hashes only the source count, so lists that are equal element by element still hash
        /// alike, as Equals needs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Spoken, Full, Sources.Count);
    }
    public sealed record FollowUp(long UntilMs) : TalkState;
    public sealed record Failed(string Code) : TalkState;

    public static readonly TalkState Idle = new IdleState();
    public static readonly TalkState Thinking = new ThinkingState();
}
