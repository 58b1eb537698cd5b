using System.Text.Json.Nodes;

namespace Garvora.Print.Queue;

/// A persisted thermal-print job: coded bytes (vendor codec already applied at
/// enqueue — the worker must replay byte-identical) plus everything needed to
/// resume after a process restart.
public sealed record PrintJob
{
    /// <summary>
    /// Only the job's identity, payload and target are required; an omitted updatedAt takes the
    /// creation time, so a fresh job reads as changed when made.
    /// </summary>
    public PrintJob(
        string id,
        string title,
        PrintTarget target,
        byte[] bytes,
        long createdAt,
        JobStatus status = JobStatus.Queued,
        // Client stamps below default to 0 so a constructor call predating their
        // addition keeps compiling.
        int attempts = 0,       // delivery attempts so far
        long nextAttemptAt = 0, // unix ms; worker skips entries not yet due
        string? lastError = null,
        long? updatedAt = null)
    {
        Id = id;
        Title = title;
        Target = target;
        Bytes = bytes;
        CreatedAt = createdAt;
        Status = status;
        Attempts = attempts;
        NextAttemptAt = nextAttemptAt;
        LastError = lastError;
        UpdatedAt = updatedAt ?? createdAt;
    }

    public string Id { get; init; }
    public string Title { get; init; }
    public PrintTarget Target { get; init; }
    public byte[] Bytes { get; init; }
    public long CreatedAt { get; init; }
    public JobStatus Status { get; init; }
    public int Attempts { get; init; }
    public long NextAttemptAt { get; init; }
    public string? LastError { get; init; }

    /// Last meaningful change time; falls back to creation so legacy queue
    /// files written before this stamp existed parse to a sane value.
    public long UpdatedAt { get; init; }

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            // Fixed keys so the C++ restore port parses with string finds.
            ["id"] = Id,
            ["title"] = Title,
            ["target"] = Target.Wire,
            ["bytes"] = Convert.ToBase64String(Bytes),
            ["createdAt"] = CreatedAt,
            ["status"] = JobStatusWire.Wire(Status),
            ["attempts"] = Attempts,
            ["nextAttemptAt"] = NextAttemptAt,
            ["updatedAt"] = UpdatedAt,
        };
        // The key is omitted rather than written as null, so Parse reads an absent key back as no
        // error.
        if (LastError is not null) o["lastError"] = LastError;
        return o;
    }

    /// <summary>
    /// Returns null instead of throwing when the object is null, id or bytes are missing, the
    /// target id is unknown or the base64 is malformed, so one bad entry is dropped instead of
    /// failing the whole queue.
    /// </summary>
    public static PrintJob? Parse(JsonObject? o)
    {
        if (o is null) return null;
        string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        long? L(string k) => o[k] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
        string? id = S("id"), target = S("target"), b64 = S("bytes");
        // Missing title becomes empty, missing times and attempts become zero, and an unknown
        // status falls back to Queued, so such a job is retried rather than lost.
        if (id is null || PrintTarget.FromWire(target) is not { } t || b64 is null) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); } catch (FormatException) { return null; }
        return new PrintJob(
            id, S("title") ?? "", t, bytes,
            L("createdAt") ?? 0,
            JobStatusWire.FromWire(S("status") ?? "") ?? JobStatus.Queued,
            o["attempts"] is JsonValue av && av.TryGetValue<int>(out var attempts) ? attempts : 0,
            L("nextAttemptAt") ?? 0,
            S("lastError"),
            L("updatedAt"));
    }

    /// Identity plus delivery state and payload; title, target and time stamps
    /// do not take part.
    public bool Equals(PrintJob? other) =>
        other is not null && Id == other.Id && Status == other.Status && Attempts == other.Attempts
        && NextAttemptAt == other.NextAttemptAt && LastError == other.LastError
        && Bytes.AsSpan().SequenceEqual(other.Bytes);

    /// <summary>
    /// Hashes the id alone, which stays consistent with Equals because jobs that compare equal
    /// always share an id.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);
}
