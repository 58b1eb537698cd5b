using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Garvora.Sync;

/// <summary>
/// Change notification: each <see cref="Fire" /> sends a tick to every
/// subscriber. A caller treats a tick as "re-read now" instead of polling in
/// a tight loop.
/// </summary>
internal sealed class LanChanges
{
  private readonly object _lock = new();
  private readonly List<Channel<bool>> _subs = [];

  /// <summary>A synchronous view of every tick, for in-process callers that
  /// fold changes into edge-level work without an async enumerator. Fired once
  /// per Fire, outside the subscriber lock; a throwing observer is swallowed
  /// (a bad fold must never take the producer with it).</summary>
  public event Action? Changed;

  /// <summary>
  /// Ticks for trigger-style consumers; the stream ends when
  /// <paramref name="ct" /> is cancelled. Subscription is established when the
  /// stream is first enumerated and lasts that long.
  /// </summary>
  public async IAsyncEnumerable<bool> Stream([EnumeratorCancellation] CancellationToken ct = default)
  {
    // Capacity one with DropWrite folds ticks written while one is still unread into that single
    // tick.
    var channel = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
      FullMode = BoundedChannelFullMode.DropWrite,
    });
    lock (_lock)
    {
      // Only an enumerated stream is registered; Fire before the first read reaches no one here.
      _subs.Add(channel);
    }
    try
    {
      while (true)
      {
        bool ready;
        try
        {
          ready = await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          // Cancellation ends the stream quietly instead of throwing into the consumer.
          break;
        }
        if (!ready)
        {
          break;
        }
        while (channel.Reader.TryRead(out _))
        {
          yield return true;
        }
      }
    }
    finally
    {
      lock (_lock)
      {
        // The finally runs on break, cancellation or an early dispose by the consumer, so Fire
        // stops writing here.
        _subs.Remove(channel);
      }
    }
  }

  /// <summary>Fire a tick; coalesces while the subscriber has work queued, so
  /// a slow sweep cannot build an unbounded backlog of "look again" signals.</summary>
  public void Fire()
  {
    Channel<bool>[] subs;
    lock (_lock)
    {
      // Fire writes to a snapshot so the writes and handlers run outside the lock; a subscriber
      // added meanwhile misses this tick.
      subs = [.. _subs];
    }
    foreach (var c in subs)
    {
      // A false return means a tick is already pending, which is enough.
      c.Writer.TryWrite(true);
    }
    try
    {
      Changed?.Invoke();
    }
    catch (Exception) { }
  }
}
