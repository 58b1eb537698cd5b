namespace Garvora.Sync;

/// <summary>
/// Serial lane: runs queued work one step at a time, in arrival order.
///
/// A call made from inside a running step runs inline instead of queueing behind itself.
/// See <see cref="RunAsync{T}"/>.
/// </summary>
internal sealed class SerialLane {
    /// <summary>
    /// The step that currently owns the lane.
    ///
    /// It is compared by <b>identity</b>, never read as a plain flag: it is the value of the
    /// ambient <see cref="_mark"/> inside a step, and an <see cref="AsyncLocal{T}"/> defaults to
    /// <c>null</c>. A <c>bool</c> would be <c>false</c> outside a step even while another step
    /// holds the lane — exactly the same answer as "free". <b>Do not read this as a boolean.</b>
    /// </summary>
    private StepMark? _running;

    /// <summary>
    /// True inside a step, on the ambient execution context that opened it.
    /// </summary>
    public bool InStep => !ReferenceEquals(_mark.Value, null)
        && ReferenceEquals(_mark.Value, Volatile.Read(ref _running));

    private readonly Lock _gate = new();
    private readonly AsyncLocal<StepMark?> _mark = new();
    private Task _tail = Task.CompletedTask;

    /// <summary>
    /// Runs <paramref name="work"/> alone, in arrival order. Inside a step it runs
    /// <paramref name="work"/> directly.
    /// </summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work) {
        // A nested call would otherwise queue behind the step that is awaiting it, and neither
        // could finish. The ambient mark flows into awaits inside the step, so such calls see
        // InStep.
        if (InStep) return work();
        var mark = new StepMark();
        // Reading and replacing _tail must be one atomic step, or two callers could chain on the
        // same tail and run together.
        using var _ = _gate.EnterScope();
        // Unwrap makes the returned task finish when the work finishes, not when it starts.
        var task = _tail.ContinueWith(
            _ => ExecuteAsync(mark, work),
            CancellationToken.None,
            TaskContinuationOptions.DenyChildAttach,
            TaskScheduler.Default).Unwrap();
        // The next step chains on this, so it starts only after this step ends, whether it
        // succeeded, failed or was cancelled.
        _tail = task.ContinueWith(
            _ => { },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    private async Task<T> ExecuteAsync<T>(StepMark mark, Func<Task<T>> work) {
        Volatile.Write(ref _running, mark);
        _mark.Value = mark;
        try {
            return await work().ConfigureAwait(false);
        } finally {
            // Cleared in finally, so a failing step still frees the lane.
            _mark.Value = null;
            Volatile.Write(ref _running, null);
        }
    }

    /// <summary>Identity marker for one step; carries nothing.</summary>
    private sealed class StepMark;
}
