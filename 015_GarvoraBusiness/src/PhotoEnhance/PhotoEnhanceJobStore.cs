/*
 * Keeps per-photo enhance job records as one JSON document in a text slot, held either in memory
 * or in a file. Each call loads the whole document. Update applies a caller's function to one
 * record under a lock and writes the full map back. Remember folds a job returned by the service
 * into its record through Update.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Garvora.Business.PhotoEnhance;

public sealed record PhotoEnhancePendingStart(string RequestId, string QuoteId, string BodyHash, PhotoEnhanceGeometry? Geometry = null, long AtMs = 0);
public sealed record PhotoEnhancePendingApply(string ApplyId, string VersionId, string ExpectedPhotoRevision, PhotoEnhanceGeometry? Geometry = null);

/// <summary>A photo we handed to the service (so re-poll is safe) and, when set, one we queued to import.</summary>
public sealed record PhotoEnhanceTracked(PhotoEnhancePhotoRef Photo, PhotoEnhancePendingStart? PendingStart = null, string? JobId = null, string? JobState = null, string? JobUpdatedAt = null, bool Seen = false, PhotoEnhancePendingApply? PendingApply = null);

/// <summary>Text slot. Contract: Read() returns the exact string Write() stored; missing slot is null.</summary>
public interface IPhotoEnhanceKeyValue
{
    string? Read();
    void Write(string? value);
}

public sealed class InMemoryPhotoEnhanceKeyValue(string? value = null) : IPhotoEnhanceKeyValue
{
    private string? _value = value;
    public string? Read() => _value;
    public void Write(string? value) => _value = value;
}

public sealed class FilePhotoEnhanceKeyValue(string path) : IPhotoEnhanceKeyValue
{
    public string? Read() => System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;

    public void Write(string? value)
    {
        // A null value removes the file, so a later Read sees a missing slot and returns null.
        if (value == null) { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); return; }
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, value);
        System.IO.File.Move(tmp, path, overwrite: true); // atomic swap; readers never see torn JSON
    }
}

/// <summary>Per-photo job bookkeeping (local identity): lost response -> poll instead of re-POST, survives restart.</summary>
public sealed class PhotoEnhanceJobStore(IPhotoEnhanceKeyValue kv)
{
    /// <summary>
    /// Serializes each load-change-save cycle made through this instance.
    /// </summary>
    private readonly Lock _lock = new();

    private sealed class Doc
    {
        /// <summary>
        /// The setter swaps null for an empty map, so "photos": null in stored JSON still yields a
        /// usable dictionary.
        /// </summary>
        [JsonPropertyName("photos")] public Dictionary<string, PhotoEnhanceTracked> Photos { get => field; set => field = value ?? new Dictionary<string, PhotoEnhanceTracked>(); } = new();
        [JsonPropertyName("v")] public int V { get; set; } = 1;
    }

    private Dictionary<string, PhotoEnhanceTracked> Load()
    {
        var raw = kv.Read();
        if (raw == null) return new();
        // A null or unparsable document yields an empty map, and the next Save then overwrites the
        // bad text.
        try { return JsonSerializer.Deserialize<Doc>(raw, PhotoEnhanceWire.Json)?.Photos ?? new(); } catch (JsonException) { return new(); } // torn/corrupt -> start fresh
    }

    /// <summary>
    /// An empty map writes null rather than an empty document, which clears the slot.
    /// </summary>
    private void Save(Dictionary<string, PhotoEnhanceTracked> m) => kv.Write(m.Count == 0 ? null : JsonSerializer.Serialize(new Doc { Photos = m }, PhotoEnhanceWire.Json));

    public IReadOnlyDictionary<string, PhotoEnhanceTracked> All() { lock (_lock) return Load(); }

    public PhotoEnhanceTracked? Get(PhotoEnhancePhotoRef photo) { lock (_lock) return Load().GetValueOrDefault(PhotoEnhanceKey.Of(photo)); }

    public PhotoEnhanceTracked? Update(PhotoEnhancePhotoRef photo, Func<PhotoEnhanceTracked, PhotoEnhanceTracked?> fn)
    {
        lock (_lock)
        {
            var key = PhotoEnhanceKey.Of(photo);
            var m = Load();
            // The function gets the stored record, or a fresh one holding the normalized photo,
            // and may return null to delete it.
            var next = fn(m.GetValueOrDefault(key) ?? new PhotoEnhanceTracked(PhotoEnhanceWire.Normalize(photo)));
            // A record left with only state or Seen is removed as well, so Update then returns
            // null.
            if (next == null || (next.PendingStart == null && next.JobId == null && next.PendingApply == null)) m.Remove(key);
            else m[key] = next;
            Save(m);
            return m.GetValueOrDefault(key);
        }
    }

    /// <summary>Store a job the service returned; clears the pending start made by the same request.</summary>
    public void Remember(PhotoEnhanceJob job) => Update(job.Photo, t =>
    {
        // Keeps the current record when it tracks another job whose update time sorts ordinally
        // after the incoming job's creation time, for example stored "B" against incoming "A".
        if (t.JobId != null && t.JobId != job.JobId && t.JobUpdatedAt != null && string.CompareOrdinal(job.CreatedAt, t.JobUpdatedAt) < 0) return t;
        var changed = t.JobId != job.JobId || t.JobState != job.State;
        // Seen survives only when both job id and state are unchanged, and the pending start is
        // cleared only when its request id matches the job's.
        return t with { JobId = job.JobId, JobState = job.State, JobUpdatedAt = job.UpdatedAt, PendingStart = t.PendingStart?.RequestId == job.RequestId ? null : t.PendingStart, Seen = !changed && t.Seen };
    });
}
