namespace Garvora.Sync;

/// <summary>Small helpers for the discovery worker loop.</summary>
internal static class LanAsync
{
  /// <summary>
  /// Run <paramref name="op" /> but give up after <paramref name="ms" /> ms.
  /// On timeout, <paramref name="onTimeout" /> is fired and the orphaned work is
  /// observed in the background so a slow/failed operation can never surface
  /// as an unobserved exception somewhere in the node; work that finishes
  /// after the timeout is routed to <paramref name="onLate" />.
  /// 
  /// The work races against a delay; the delay is cancelled and disposed the
  /// moment the work wins, so no stray timer lingers.
  /// </summary>
  public static async Task<(bool Completed, T? Value)> Within<T>(
    long ms,
    Func<Task<T>> op,
    Action? onTimeout = null,
    Action<T>? onLate = null)
  {
    // Task.Run keeps a synchronous start of op from running on the caller and escaping the time
    // limit.
    Task<T> work = Task.Run(op);
    using var cts = new CancellationTokenSource();
    // A negative limit is clamped to zero, so the delay completes at once rather than throwing.
    Task delay = Task.Delay(
      TimeSpan.FromMilliseconds(Math.Max(0, ms)),
      cts.Token
    );

    Task winner = await Task
      .WhenAny(work, delay)
      .ConfigureAwait(false);
    if (winner == work)
    {
      // Cancelling stops the delay's timer; the using block then disposes the source.
      await cts.CancelAsync().ConfigureAwait(false);
      // Awaiting the finished task rethrows its fault to the caller rather than returning a value.
      T value = await work.ConfigureAwait(false);
      return (true, value);
    }

    onTimeout?.Invoke();

    work.ContinueWith(
      t =>
      {
        if (t.IsCompletedSuccessfully)
        {
          onLate?.Invoke(t.Result);
        }
        else
        {
          // Reading Exception marks a late fault observed so it is never reported as unobserved.
          _ = t.Exception;
        }
      },
      CancellationToken.None,
      TaskContinuationOptions.ExecuteSynchronously,
      TaskScheduler.Default
    );

    return (false, default);
  }

  /// <summary>
  /// Wait for <paramref name="ms" /> milliseconds. Cooperates with an optional
  /// cancellation token; cancellation simply ends the wait early.
  /// </summary>
  public static async Task Sleep(
    long ms,
    CancellationToken ct = default)
  {
    try
    {
      await Task
        .Delay(TimeSpan.FromMilliseconds(Math.Max(0, ms)), ct)
        .ConfigureAwait(false);
    }
    catch (OperationCanceledException) { }
  }
}
