/*
 * A durable print queue that sends one job at a time and writes every state change to the store
 * before anyone observes it. Each change builds a new immutable list under a single-slot
 * semaphore, and Commit swaps it in, saves it and raises Changed. A background loop started by
 * StartAsync calls RunOnceAsync until nothing is due, then sleeps until the next retry time or
 * until Kick wakes it. The constructor rebuilds state from the store, so jobs left mid-send by a
 * previous run are resolved before any new work starts.
 */
using System.Collections.Concurrent;

namespace Garvora.Print.Queue;

/// <summary>
/// 출력 큐. 수령을 디스크에 남긴 뒤에만 출력한다. 한 번에 한 건(열 순서 보장).
/// </summary>
public sealed class PrintQueue
{
    public const string Interrupted = "interrupted";
    public const int KeepDone = 30;
    public const long DayMs = 86_400_000L;

    /// <summary>
    /// The retry delays in milliseconds. The count sets the retry budget: with five entries a job
    /// is sent at most six times before it is marked Failed.
    /// </summary>
    private static readonly long[] DefaultBackoff = [2000, 5000, 15000, 30000, 60000];

    private readonly IPrintJobStore _store;
    private readonly Func<PrintJob, Task<JobOutcome>> _sender;
    private readonly Func<long> _clock;
    private readonly IReadOnlyList<long> _backoffMs;

    /// <summary>
    /// _lock serialises every read-modify-Commit sequence. _wake has a maximum count of 1, so it
    /// holds at most one pending wake-up for the loop.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// The list is replaced as a whole and never changed in place, so Jobs and NextDueIn can read
    /// it without taking _lock.
    /// </summary>
    private volatile IReadOnlyList<PrintJob> _jobs;
    public IReadOnlyList<PrintJob> Jobs => _jobs;

    public event Action<IReadOnlyList<PrintJob>>? Changed;

    public PrintQueue(
        IPrintJobStore store,
        Func<PrintJob, Task<JobOutcome>> sender,
        Func<long>? clock = null,
        IReadOnlyList<long>? backoffMs = null)
    {
        _store = store;
        _sender = sender;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _backoffMs = backoffMs ?? DefaultBackoff;
        // Jobs that were still Sending when the last run ended: PC-targeted jobs are requeued to
        // run at once, and every other target becomes Uncertain with LastError set to Interrupted.
        _jobs = Recover(store.Load());
    }

    /// <summary>재기동 복구. 보내던 것 중 PC 대상은 다시 대기로, 나머지는 '불확실'로.</summary>
    static List<PrintJob> Recover(IReadOnlyList<PrintJob> list)
        => [.. list.Select(j => j.Status == JobStatus.Sending
            ? j.Target is PrintTarget.Pc
                ? j with { Status = JobStatus.Queued, NextAttemptAt = 0 }
                : j with { Status = JobStatus.Uncertain, LastError = Interrupted }
            : j)];

    /// <summary>스냅샷 교체 + 저장 + 통지. 저장 실패는 전파한다.</summary>
    void Commit(IEnumerable<PrintJob> source)
    {
        var list = source.ToList();
        var now = _clock();
        // Done and QueuedOnPc jobs are kept only if they were updated within the last day and rank
        // among the 30 newest. With 40 recent finished jobs, the 10 oldest are dropped; a finished
        // job updated 25 hours ago is dropped regardless.
        var done = list.Where(j => j.Status is JobStatus.Done or JobStatus.QueuedOnPc)
                       .Where(j => now - j.UpdatedAt < DayMs)
                       .OrderByDescending(j => j.UpdatedAt)
                       .Take(KeepDone)
                       .Select(j => j.Id)
                       .ToHashSet();
        // && binds tighter than ||, so every unfinished job survives, and a finished job survives
        // only if it is in the kept set.
        var next = list.Where(j => j.Status != JobStatus.Done
                                   && j.Status != JobStatus.QueuedOnPc
                                   || done.Contains(j.Id))
                       .ToList();
        _jobs = next;
        _store.Save(next);
        Changed?.Invoke(next);
    }

    public async Task<PrintJob> EnqueueAsync(PrintJob job)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        // The job is committed before the loop is woken, so the loop finds it in _jobs when it
        // runs.
        try { Commit(_jobs.Append(job)); }
        finally { _lock.Release(); }
        Kick();
        return job;
    }

    public async Task RetryAsync(string id)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only a terminal job with a matching id is reset, with its attempt count and error
            // cleared; unknown ids and non-terminal jobs pass through unchanged.
            Commit(_jobs.Select(j => j.Id != id || !j.Status.IsTerminal()
                ? j
                : j with { Status = JobStatus.Queued, Attempts = 0, NextAttemptAt = 0, LastError = null, UpdatedAt = _clock() }));
        }
        finally { _lock.Release(); }
        Kick();
    }

    public async Task DismissAsync(string id)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        // A job that is currently Sending cannot be dismissed; it stays in the list.
        try { Commit(_jobs.Where(j => j.Id != id || j.Status == JobStatus.Sending)); }
        finally { _lock.Release(); }
    }

    /// <summary>다음 시도까지 남은 시간(ms). 없으면 null.</summary>
    public long? NextDueIn()
    {
        var queued = _jobs.Where(j => j.Status == JobStatus.Queued).ToList();
        if (queued.Count == 0) return null;
        // The result is clamped at 0, so an overdue job gives 0 and not a negative delay.
        return Math.Max(queued.Min(j => j.NextAttemptAt) - _clock(), 0);
    }

    /// <summary>한 건 처리. 보낼 것이 없으면 false.</summary>
    public async Task<bool> RunOnceAsync()
    {
        PrintJob job;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = _clock();
            // Among queued jobs whose retry time has arrived, the one created earliest goes first.
            var next = _jobs
                .Where(j => j.Status == JobStatus.Queued && j.NextAttemptAt <= now)
                .MinBy(j => j.CreatedAt);
            if (next is null) return false;
            // The job is marked Sending and saved before the sender is called, so a crash during
            // sending leaves a record for Recover to act on.
            Commit(_jobs.Select(j => j.Id == next.Id ? j with { Status = JobStatus.Sending, UpdatedAt = now } : j));
            job = next;
        }
        finally { _lock.Release(); }

        JobOutcome outcome;
        // _lock is not held during the send, so enqueue, retry and dismiss calls proceed while a
        // job is printing. A thrown exception is handled like a Retry outcome, using the exception
        // type name when the message is empty.
        try { outcome = await _sender(job).ConfigureAwait(false); }
        catch (Exception ex) { outcome = new JobOutcome.Retry(string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message); }

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = _clock();
            // A Retry at attempt n waits _backoffMs[n-1]: the first retry waits 2000 ms and the
            // fifth waits 60000 ms. At the sixth attempt, 6 > 5, so the job becomes Failed.
            var attempts = job.Attempts + 1;
            PrintJob updated = outcome switch
            {
                JobOutcome.Done => job with { Status = JobStatus.Done, Attempts = attempts, LastError = null },
                JobOutcome.QueuedOnPc => job with { Status = JobStatus.QueuedOnPc, Attempts = attempts, LastError = null },
                JobOutcome.Fatal f => job with { Status = JobStatus.Failed, Attempts = attempts, LastError = f.Reason },
                JobOutcome.Uncertain u => job with { Status = JobStatus.Uncertain, Attempts = attempts, LastError = u.Reason },
                JobOutcome.Retry r => attempts > _backoffMs.Count
                    ? job with { Status = JobStatus.Failed, Attempts = attempts, LastError = r.Reason }
                    : job with
                    {
                        Status = JobStatus.Queued,
                        Attempts = attempts,
                        NextAttemptAt = now + _backoffMs[attempts - 1],
                        LastError = r.Reason,
                    },
                _ => job,
            };
            updated = updated with { UpdatedAt = now };
            // The result is committed only if the job is still in the list.
            if (_jobs.Any(j => j.Id == job.Id))
                Commit(_jobs.Select(j => j.Id == job.Id ? updated : j));
        }
        finally { _lock.Release(); }
        return true;
    }

    public Task StartAsync(CancellationToken ct) => Task.Run(async () =>
    {
        while (!ct.IsCancellationRequested)
        {
            while (await RunOnceAsync().ConfigureAwait(false))
                ct.ThrowIfCancellationRequested();
            var due = NextDueIn();
            // The wait is capped at int.MaxValue milliseconds, the largest finite timeout
            // SemaphoreSlim accepts. With no queued jobs, the loop waits until Kick or
            // cancellation.
            var wait = due is { } d ? TimeSpan.FromMilliseconds(Math.Min(d, int.MaxValue)) : Timeout.InfiniteTimeSpan;
            await _wake.WaitAsync(wait, ct).ConfigureAwait(false);
        }
    }, ct);

    /// <summary>깨움. 동시 깨움은 합친다.</summary>
    public void Kick()
    {
        // Releasing a semaphore that is already at its maximum of 1 throws, and that exception is
        // swallowed, so several kicks before the loop wakes become one wake-up.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }
}
