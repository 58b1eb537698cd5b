/*
 * Gives media-button ownership to one holder at a time among those that asked for it. The highest
 * priority wins, and among equal priorities the latest to acquire wins. The old owner gets
 * OnRevoked before the new one gets OnGranted, and these callbacks run while the lock is held.
 */
namespace Garvora.Voice;

using System.Linq;

public sealed class MediaButtonArbiter
{
    public const int PriorityCopilot = 0;
    public const int PriorityConversation = 10;
    public const int PriorityMeeting = 20;

    private readonly object _lock = new();
    private readonly System.Collections.Generic.List<Entry> _entries = new();
    private IHolder? _owner;
    private long _seq;

    public static MediaButtonArbiter Shared { get; } = new();

    public void Acquire(IHolder holder, int priority)
    {
        lock (_lock)
        {
            // Acquiring again replaces the holder's old entry and gives it a fresh sequence, so it
            // now wins ties.
            _entries.RemoveAll(e => ReferenceEquals(e.Holder, holder));
            _entries.Add(new Entry(holder, priority, _seq++));
            Reassign();
        }
    }

    public void Release(IHolder holder)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(e => ReferenceEquals(e.Holder, holder)) == 0)
            {
                return;
            }

            // Clearing _owner first keeps Reassign from revoking the same holder a second time.
            if (ReferenceEquals(_owner, holder))
            {
                _owner = null;
                holder.OnRevoked();
            }

            Reassign();
        }
    }

    public IHolder? Owner { get { lock (_lock) { return _owner; } } }

    private void Reassign()
    {
        // The ascending sort with LastOrDefault picks the highest priority, so Meeting (20) beats
        // Conversation (10); the result is null when no entries remain.
        var effective = _entries.OrderBy(e => e.Priority).ThenBy(e => e.Seq).LastOrDefault()?.Holder;
        if (ReferenceEquals(effective, _owner))
        {
            return;
        }

        _owner?.OnRevoked();
        _owner = effective;
        effective?.OnGranted();
    }

    public interface IHolder
    {
        void OnGranted();
        void OnRevoked();
    }

    private sealed record Entry(IHolder Holder, int Priority, long Seq);
}
