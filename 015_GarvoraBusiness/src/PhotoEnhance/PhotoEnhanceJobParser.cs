/*
 * Defines the JSON shapes for photo enhancement jobs, job lists, version history, apply and revert
 * requests and results, and delete results, each mapped to camelCase keys through
 * JsonPropertyName. In most of these classes the required strings, objects and lists sit in
 * private fields behind setters that replace null with a default, so a deserialized object never
 * holds null there, whether the key is missing or sent as JSON null. Optional values are plain
 * nullable auto-properties. Two records at the end hold the inputs and output of a window view.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Business.PhotoEnhance;
/// <summary>
/// A job as read from or written to JSON. A missing key leaves the field initializer in place, and
/// an explicit null reaches the setter and is coalesced. Both cases produce the same value, so
/// callers need no null checks on these members.
/// </summary>
public sealed class PhotoEnhanceJob
{
    private string jobId = "";
    private string requestId = "";
    private string kind = "";
    private string state = "";
    /// <summary>
    /// The stage is "queued" both as the initial value and as the null fallback in the setter. For
    /// example, {"stage":null} and a body with no stage key both read back as "queued", while the
    /// other strings fall back to "".
    /// </summary>
    private string stage = "queued";
    private PhotoEnhancePhotoRef photo = new();
    private string photoKind = "";
    private List<PhotoEnhanceOperationRequest> operations = new();
    private string createdAt = "";
    private string updatedAt = "";
    private PhotoEnhancePrice price = new();
    /// <summary>
    /// The list setters keep whatever list they are given. The getters return that same instance,
    /// so changes made through Operations or Results change the job itself.
    /// </summary>
    private List<PhotoEnhanceVersion> results = new();

    [System.Text.Json.Serialization.JsonPropertyName("jobId")] public string JobId { get => jobId; set => jobId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("requestId")] public string RequestId { get => requestId; set => requestId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get => kind; set => kind = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("state")] public string State { get => state; set => state = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("stage")] public string Stage { get => stage; set => stage = value ?? "queued"; }
    [System.Text.Json.Serialization.JsonPropertyName("photo")] public PhotoEnhancePhotoRef Photo { get => photo; set => photo = value ?? new PhotoEnhancePhotoRef(); }
    [System.Text.Json.Serialization.JsonPropertyName("photoKind")] public string PhotoKind { get => photoKind; set => photoKind = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("operations")] public List<PhotoEnhanceOperationRequest> Operations { get => operations; set => operations = value ?? new List<PhotoEnhanceOperationRequest>(); }
    [System.Text.Json.Serialization.JsonPropertyName("createdAt")] public string CreatedAt { get => createdAt; set => createdAt = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("updatedAt")] public string UpdatedAt { get => updatedAt; set => updatedAt = value ?? ""; }
    /// <summary>
    /// These four members have no coalescing. Here null means the value is absent, and readers must
    /// check for it before use.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("completedAt")] public string? CompletedAt { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("price")] public PhotoEnhancePrice Price { get => price; set => price = value ?? new PhotoEnhancePrice(); }
    [System.Text.Json.Serialization.JsonPropertyName("failure")] public PhotoEnhanceErrorBody? Failure { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("results")] public List<PhotoEnhanceVersion> Results { get => results; set => results = value ?? new List<PhotoEnhanceVersion>(); }
    [System.Text.Json.Serialization.JsonPropertyName("parentVersionId")] public string? ParentVersionId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("freeRedoOf")] public string? FreeRedoOf { get; set; }
}

/// <summary>
/// A page of jobs. Jobs is never null, but NextCursor stays null whenever the JSON leaves it out or
/// sends null.
/// </summary>
public sealed class PhotoEnhanceJobList
{
    private List<PhotoEnhanceJob> jobs = new();

    [System.Text.Json.Serialization.JsonPropertyName("jobs")] public List<PhotoEnhanceJob> Jobs { get => jobs; set => jobs = value ?? new List<PhotoEnhanceJob>(); }
    [System.Text.Json.Serialization.JsonPropertyName("nextCursor")] public string? NextCursor { get; set; }
}

/// <summary>
/// History for one photo. Photo and Versions are always set, but Original and InCardVersionId may
/// be null, so code that looks up the in-card version must allow for neither being present.
/// </summary>
public sealed class PhotoEnhanceHistoryPage
{
    private PhotoEnhancePhotoRef photo = new();
    private List<PhotoEnhanceVersion> versions = new();

    [System.Text.Json.Serialization.JsonPropertyName("photo")] public PhotoEnhancePhotoRef Photo { get => photo; set => photo = value ?? new PhotoEnhancePhotoRef(); }
    [System.Text.Json.Serialization.JsonPropertyName("original")] public PhotoEnhanceVersion? Original { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("versions")] public List<PhotoEnhanceVersion> Versions { get => versions; set => versions = value ?? new List<PhotoEnhanceVersion>(); }
    [System.Text.Json.Serialization.JsonPropertyName("inCardVersionId")] public string? InCardVersionId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("nextCursor")] public string? NextCursor { get; set; }
}

/// <summary>
/// Body for applying a version to a photo. ApplyId, VersionId and ExpectedPhotoRevision default to
/// "" rather than null, so an empty string is what shows that a value was never set.
/// </summary>
public sealed class PhotoEnhanceApplyRequest
{
    private string applyId = "";
    private PhotoEnhancePhotoRef photo = new();
    private string versionId = "";
    private string expectedPhotoRevision = "";

    [System.Text.Json.Serialization.JsonPropertyName("applyId")] public string ApplyId { get => applyId; set => applyId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("photo")] public PhotoEnhancePhotoRef Photo { get => photo; set => photo = value ?? new PhotoEnhancePhotoRef(); }
    [System.Text.Json.Serialization.JsonPropertyName("versionId")] public string VersionId { get => versionId; set => versionId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("expectedPhotoRevision")] public string ExpectedPhotoRevision { get => expectedPhotoRevision; set => expectedPhotoRevision = value ?? ""; }
    /// <summary>
    /// Geometry is optional and keeps null. Whether a null value is written as JSON null depends on
    /// the serializer options used.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("geometry")] public PhotoEnhanceGeometry? Geometry { get; set; }
}

/// <summary>
/// Body for reverting an earlier apply, identified by ApplyId, with the same empty-string defaults
/// as the apply request.
/// </summary>
public sealed class PhotoEnhanceRevertRequest
{
    private string revertId = "";
    private string applyId = "";
    private string expectedPhotoRevision = "";

    [System.Text.Json.Serialization.JsonPropertyName("revertId")] public string RevertId { get => revertId; set => revertId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("applyId")] public string ApplyId { get => applyId; set => applyId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("expectedPhotoRevision")] public string ExpectedPhotoRevision { get => expectedPhotoRevision; set => expectedPhotoRevision = value ?? ""; }
}

/// <summary>
/// Outcome of an apply. Every member except Url is non-null after deserialization.
/// </summary>
public sealed class PhotoEnhanceApplyResult
{
    private string applyId = "";
    private PhotoEnhancePhotoRef photo = new();
    private string versionId = "";
    private string photoRevision = "";
    private string appliedAt = "";

    [System.Text.Json.Serialization.JsonPropertyName("applyId")] public string ApplyId { get => applyId; set => applyId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("photo")] public PhotoEnhancePhotoRef Photo { get => photo; set => photo = value ?? new PhotoEnhancePhotoRef(); }
    [System.Text.Json.Serialization.JsonPropertyName("versionId")] public string VersionId { get => versionId; set => versionId = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("photoRevision")] public string PhotoRevision { get => photoRevision; set => photoRevision = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("appliedAt")] public string AppliedAt { get => appliedAt; set => appliedAt = value ?? ""; }
    [System.Text.Json.Serialization.JsonPropertyName("url")] public string? Url { get; set; }
}

/// <summary>
/// Two identifier lists that are never null. A response that lacks either key yields an empty list.
/// </summary>
public sealed class PhotoEnhanceDeleteResult
{
    private List<string> deleted = new();
    private List<string> kept = new();

    [System.Text.Json.Serialization.JsonPropertyName("deleted")] public List<string> Deleted { get => deleted; set => deleted = value ?? new List<string>(); }
    [System.Text.Json.Serialization.JsonPropertyName("kept")] public List<string> Kept { get => kept; set => kept = value ?? new List<string>(); }
}

/// <summary>
/// An immutable record built with init setters, so each change means a new instance, for example
/// through a with expression. A bare new() has HasPhoto set to true, every flag false and every
/// optional value null.
/// </summary>
public sealed record PhotoEnhanceWindowInput
{
    public bool HasPhoto { get; init; } = true;
    public PhotoEnhanceCapabilities? Capabilities { get; init; }
    /// <summary>
    /// The default draft passes seven positional arguments that are all null, empty or false, so
    /// Draft is never null even when the caller does not supply it.
    /// </summary>
    public PhotoEnhanceDraft Draft { get; init; } = new PhotoEnhanceDraft(null, null, null, null, "", null, false);
    public PhotoEnhanceJob? Job { get; init; }
    public bool Starting { get; init; }
    public bool PendingStart { get; init; }
    public bool Offline { get; init; }
    public PhotoEnhanceProblem? Problem { get; init; }
    public PhotoEnhanceProblem? ApplyProblem { get; init; }
    public string? AppliedVersionId { get; init; }
}

/// <summary>
/// A positional record that compares by value. Code and Stage may be omitted, so new("x", "y")
/// equals new("x", "y", null, null).
/// </summary>
public sealed record PhotoEnhanceWindowView(
    string State,
    string Primary,
    string? Code = null,
    string? Stage = null);
