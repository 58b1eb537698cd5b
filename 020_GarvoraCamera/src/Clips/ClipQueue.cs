/*
 * Keeps a durable list of clip upload jobs, one per event id, in memory and rewrites it in full to
 * a JSON file in the given directory after each change made by Enqueue, MarkDone, Fail and
 * FailTerminal. A job starts as pending and is handed out by Due once its retry time has come and
 * ClipPlan.IsReady accepts its end time. It leaves the pending state through MarkDone,
 * FailTerminal, or a Fail that brings its attempts to eight. Every public member takes one lock,
 * and Prune drops finished jobs by age and by count but never touches pending ones.
 */
using System.Text.Json.Nodes;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;

namespace Garvora.Camera.Clips;

public sealed class ClipQueue
{
    /// <summary>
    /// Enqueue refuses new work while 24 jobs are pending, and a job stops being retried once its
    /// attempts reach eight.
    /// </summary>
    public const int MaxPending = 24, MaxAttempts = 8;
    /// <summary>
    /// Seven days in milliseconds; Prune drops done or failed jobs older than this, counting from
    /// CreatedMs.
    /// </summary>
    public const long DoneTtlMs = 604800000L;
    /// <summary>
    /// Prune meets this cap by removing the oldest non-pending jobs, so pending jobs alone can keep
    /// the count above it.
    /// </summary>
    public const int MaxTotal = 200;
    private const string FileName = "clip-queue.json";

    private readonly string _file;
    /// <summary>
    /// Event ids stay unique in this list because Enqueue rejects repeats and Load overwrites them.
    /// </summary>
    private readonly List<Job> _jobs = new();
    private readonly object _gate = new();

    public ClipQueue(string dir)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, FileName);
        Load();
    }

    private int IndexOf(string id) => _jobs.FindIndex(j => j.EventId == id);

    public EnqueueResult Enqueue(ClipRequest req, long nowMs)
    {
        lock (_gate)
        {
            // Duplicate is returned even for a done or failed job, until Prune has removed it.
            if (IndexOf(req.EventId) >= 0) return EnqueueResult.Duplicate;
            var pending = _jobs.Count(j => j.State == State.Pending);
            if (pending >= MaxPending) return EnqueueResult.RejectedFull;
            // With NextAttemptMs at 0, Due can return the new job at once if its clip is ready.
            _jobs.Add(new Job(req.EventId, req.FromMs, req.ToMs, req.UploadUrl, req.UploadHeaders,
                State.Pending, 0, 0, nowMs));
            // The lock is already held here; C# locks are reentrant, so the nested lock inside
            // Prune does not block.
            Prune(nowMs);
            Persist();
            return EnqueueResult.Queued;
        }
    }

    /// <summary>
    /// Returns a copied list, so callers can iterate it while other threads change the queue.
    /// </summary>
    public IReadOnlyList<Job> Due(long nowMs)
    {
        lock (_gate)
            return _jobs.Where(j => j.State == State.Pending
                                    && nowMs >= j.NextAttemptMs
                                    && ClipPlan.IsReady(j.ToMs, nowMs, 10000L)).ToList();
    }

    public int PendingCount()
    {
        lock (_gate) return _jobs.Count(j => j.State == State.Pending);
    }

    public Job? Get(string eventId)
    {
        lock (_gate)
        {
            int i = IndexOf(eventId);
            return i >= 0 ? _jobs[i] : null;
        }
    }

    public void MarkDone(string eventId, long nowMs)
    {
        lock (_gate)
        {
            int i = IndexOf(eventId);
            if (i < 0) return;
            // NextAttemptMs now holds the completion time, but Prune still ages the job from
            // CreatedMs.
            _jobs[i] = _jobs[i] with { State = State.Done, Error = null, NextAttemptMs = nowMs };
            Prune(nowMs);
            Persist();
        }
    }

    public State Fail(string eventId, string? error, long nowMs)
    {
        lock (_gate)
        {
            int i = IndexOf(eventId);
            // An unknown id is reported as Failed and nothing is changed.
            if (i < 0) return State.Failed;
            var job = _jobs[i];
            // Example: 7 attempts become 8, reach MaxAttempts and the job turns Failed; 0 becomes
            // 1 and the job stays pending.
            int attempts = job.Attempts + 1;
            bool term = attempts >= MaxAttempts;
            var next = term ? State.Failed : State.Pending;
            // The backoff uses the count from before this failure, so the first failure waits
            // DelayForAttempt(0).
            _jobs[i] = job with
            {
                State = next,
                Attempts = attempts,
                NextAttemptMs = term ? nowMs : nowMs + RetryBackoff.DelayForAttempt(job.Attempts),
                Error = error,
            };
            Persist();
            return next;
        }
    }

    public void FailTerminal(string eventId, string? error, long nowMs)
    {
        lock (_gate)
        {
            int i = IndexOf(eventId);
            if (i < 0) return;
            // This ends the job at once whatever its count, but it still records the attempt.
            _jobs[i] = _jobs[i] with { State = State.Failed, Attempts = _jobs[i].Attempts + 1,
                                       NextAttemptMs = nowMs, Error = error };
            Persist();
        }
    }

    /// <summary>
    /// Only memory changes here, and the file catches up on the next Persist.
    /// </summary>
    public void Prune(long nowMs)
    {
        lock (_gate)
        {
            _jobs.RemoveAll(j => j.State != State.Pending && nowMs - j.CreatedMs > DoneTtlMs);
            // The ToList copy is needed because the loop removes from the same list it selects
            // from.
            if (_jobs.Count > MaxTotal)
                foreach (var o in _jobs.Where(j => j.State != State.Pending)
                                       .OrderBy(j => j.CreatedMs)
                                       .Take(_jobs.Count - MaxTotal).ToList())
                    _jobs.Remove(o);
        }
    }

    private static string Wire(State s) => s switch
    {
        State.Done => "DONE",
        State.Failed => "FAILED",
        _ => "PENDING",
    };

    /// <summary>
    /// A missing or unrecognised state string loads as Pending, which makes the job eligible for
    /// Due again.
    /// </summary>
    private static State StateOf(string? s) => s switch
    {
        "DONE" => State.Done,
        "FAILED" => State.Failed,
        _ => State.Pending,
    };

    private void Load()
    {
        var txt = AtomicFile.Read(_file);
        // A missing file leaves the queue empty.
        if (txt == null) return;
        try
        {
            // A top-level value that is not an array is ignored, and the catch below swallows
            // malformed JSON.
            if (JsonNode.Parse(txt) is not JsonArray arr) return;
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var id = Json.Content(Json.Prim(o, "eventId"));
                var upload = Json.Content(Json.Prim(o, "uploadUrl"));
                // Entries without an id, a URL or both times are skipped, and other fields fall
                // back to 0 or null.
                if (id == null || upload == null) continue;
                var from = Json.LongOf(o, "fromMs");
                if (from == null) continue;
                var to = Json.LongOf(o, "toMs");
                if (to == null) continue;
                var headers = new Dictionary<string, string>();
                if (o["uploadHeaders"] is JsonObject h)
                    foreach (var (k, v) in h)
                    {
                        var vs = Json.Content(v as JsonValue);
                        // Header values that are not strings are dropped.
                        if (vs != null) headers[k] = vs;
                    }
                var job = new Job(id, from.Value, to.Value, upload, headers,
                    StateOf(Json.Content(Json.Prim(o, "state"))),
                    Json.IntOf(o, "attempts") ?? 0,
                    Json.LongOf(o, "nextAttemptMs") ?? 0,
                    Json.LongOf(o, "createdMs") ?? 0,
                    Json.Content(Json.Prim(o, "error")));
                int i = IndexOf(id);
                // A later entry with the same id replaces the earlier one.
                if (i >= 0) _jobs[i] = job;
                else _jobs.Add(job);
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
    }

    private void Persist()
    {
        var arr = new JsonArray();
        foreach (var j in _jobs)
        {
            var h = new JsonObject();
            foreach (var (k, v) in j.UploadHeaders) h[k] = v;
            var o = new JsonObject
            {
                ["eventId"] = j.EventId,
                ["fromMs"] = j.FromMs,
                ["toMs"] = j.ToMs,
                ["uploadUrl"] = j.UploadUrl,
                ["uploadHeaders"] = h,
                ["state"] = Wire(j.State),
                ["attempts"] = j.Attempts,
                ["nextAttemptMs"] = j.NextAttemptMs,
                ["createdMs"] = j.CreatedMs,
            };
            // The error key is left out when null, and Load reads it back as null.
            if (j.Error != null) o["error"] = j.Error;
            arr.Add(o);
        }
        AtomicFile.Write(_file, arr.ToJsonString(Json.Compact));
    }

    public enum EnqueueResult
    {
        Queued,
        Duplicate,
        RejectedFull,
    }

    public enum State
    {
        Pending,
        Done,
        Failed,
    }

    public sealed record Job(
        string EventId,
        long FromMs,
        long ToMs,
        string UploadUrl,
        IReadOnlyDictionary<string, string> UploadHeaders,
        State State,
        int Attempts,
        long NextAttemptMs,
        long CreatedMs,
        string? Error = null);
}
