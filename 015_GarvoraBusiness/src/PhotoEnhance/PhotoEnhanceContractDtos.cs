/*
 * Declares mutable classes that System.Text.Json maps to the service's JSON bodies. A quote
 * request carries a photo reference, operations with free-form parameters, and optional geometry.
 * The reply is a quote with an id, a body hash, an expiry and a charged price. A start-job request
 * sends that quote id and body hash back with its own request id. Cancel and decision requests,
 * capabilities, versions and error bodies are the remaining shapes. Every string defaults to empty
 * or to a fixed word, and every list defaults to empty, so a missing JSON field never leaves them
 * null.
 */
using System.Text.Json.Serialization;

namespace Garvora.Business.PhotoEnhance;

// The request and response bodies of the Photo Enhance API that the clients read and send, with the
// camelCase wire names of `docs/photo-enhance/contract/*`.

/// <summary>One photo of one subject (a dish, a category, a location …); LocationId is optional.</summary>
public sealed class PhotoEnhancePhotoRef
{
    [JsonPropertyName("subjectKind")] public string SubjectKind { get; set; } = "";
    [JsonPropertyName("subjectId")] public string SubjectId { get; set; } = "";
    /// <summary>
    /// When the caller sets no photo id, the reference points at the "main" photo.
    /// </summary>
    [JsonPropertyName("photoId")] public string PhotoId { get; set; } = "main";
    [JsonPropertyName("locationId")] public string? LocationId { get; set; }
}

/// <summary>A crop rectangle in fractions of the photo.</summary>
public sealed class PhotoEnhanceCrop
{
    /// <summary>
    /// Each value is a fraction of the photo's size: X=0.25 with W=0.5 spans the middle half of the
    /// width.
    /// </summary>
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
}

/// <summary>
/// Rotation, crop, aspect ratio and fit sent with a quote; Ratio falls back to "original" and Fit
/// to "crop" when they are not set.
/// </summary>
public sealed class PhotoEnhanceGeometry
{
    [JsonPropertyName("rotationDeg")] public int RotationDeg { get; set; }
    [JsonPropertyName("crop")] public PhotoEnhanceCrop? Crop { get; set; }
    [JsonPropertyName("ratio")] public string Ratio { get; set; } = "original";
    [JsonPropertyName("fit")] public string Fit { get; set; } = "crop";
}

public sealed class PhotoEnhanceOperationRequest
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// Values are typed object?, so the JSON shape of each parameter comes from the runtime type
    /// placed in the map.
    /// </summary>
    [JsonPropertyName("params")] public Dictionary<string, object?> Params { get; set; } = new();
}

public sealed class PhotoEnhanceQuoteRequest
{
    [JsonPropertyName("photo")] public PhotoEnhancePhotoRef Photo { get; set; } = new();
    [JsonPropertyName("photoKind")] public string PhotoKind { get; set; } = "";
    [JsonPropertyName("operations")] public List<PhotoEnhanceOperationRequest> Operations { get; set; } = new();
    /// <summary>
    /// Geometry, the wish and the version links are optional and stay null when the request does
    /// not use them.
    /// </summary>
    [JsonPropertyName("geometry")] public PhotoEnhanceGeometry? Geometry { get; set; }
    [JsonPropertyName("wish")] public string? Wish { get; set; }
    [JsonPropertyName("wishLocale")] public string? WishLocale { get; set; }
    [JsonPropertyName("parentVersionId")] public string? ParentVersionId { get; set; }
    [JsonPropertyName("freeRedoOf")] public string? FreeRedoOf { get; set; }
    [JsonPropertyName("peopleConsent")] public bool PeopleConsent { get; set; }
}

/// <summary>A ledger amount: exact US dollars in micros, with the converted figure shown beside them.</summary>
public sealed class PhotoEnhanceMoney
{
    /// <summary>
    /// Exact amount in millionths of a US dollar: 1,500,000 usdMicros is $1.50.
    /// </summary>
    [JsonPropertyName("usdMicros")] public long UsdMicros { get; set; }
    [JsonPropertyName("display")] public PhotoEnhanceDisplayMoney? Display { get; set; }
}

/// <summary>An amount in the account's currency, in minor units of the given exponent.</summary>
public sealed class PhotoEnhanceDisplayMoney
{
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    /// <summary>
    /// Divide by 10 to the power of Exponent to get the amount: 1234 with exponent 2 reads as 12.34
    /// in Currency.
    /// </summary>
    [JsonPropertyName("amountMinor")] public long AmountMinor { get; set; }
    [JsonPropertyName("exponent")] public int Exponent { get; set; } = 2;
}

public sealed class PhotoEnhancePrice
{
    [JsonPropertyName("charged")] public PhotoEnhanceMoney? Charged { get; set; }
}

public sealed class PhotoEnhanceQuote
{
    /// <summary>
    /// QuoteId and BodyHash are the two values a PhotoEnhanceStartJobRequest sends back to start
    /// work on this quote.
    /// </summary>
    [JsonPropertyName("quoteId")] public string QuoteId { get; set; } = "";
    [JsonPropertyName("bodyHash")] public string BodyHash { get; set; } = "";
    /// <summary>
    /// Kept as the raw string from the response; nothing here parses it.
    /// </summary>
    [JsonPropertyName("expiresAt")] public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("price")] public PhotoEnhancePrice Price { get; set; } = new();
}

public sealed class PhotoEnhanceStartJobRequest
{
    /// <summary>
    /// RequestId goes with the quote's id and hash, so one start request is told apart from
    /// another.
    /// </summary>
    [JsonPropertyName("requestId")] public string RequestId { get; set; } = "";
    [JsonPropertyName("quoteId")] public string QuoteId { get; set; } = "";
    [JsonPropertyName("bodyHash")] public string BodyHash { get; set; } = "";
}

public sealed class PhotoEnhanceCancelRequest
{
    [JsonPropertyName("requestId")] public string RequestId { get; set; } = "";
}

public sealed class PhotoEnhanceDecisionRequest
{
    [JsonPropertyName("eventId")] public string EventId { get; set; } = "";
    /// <summary>
    /// Type names the decision; VersionId and Reason are optional and stay null when not given.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("versionId")] public string? VersionId { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

public sealed class PhotoEnhanceDecisionEvent
{
    [JsonPropertyName("eventId")] public string EventId { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
}

public sealed class PhotoEnhanceErrorBody
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    /// <summary>
    /// System.Text.Json fills object? values with JsonElement instances, so callers read Details
    /// through that type.
    /// </summary>
    [JsonPropertyName("details")] public Dictionary<string, object?>? Details { get; set; }
}

public sealed class PhotoEnhanceVersion
{
    [JsonPropertyName("versionId")] public string VersionId { get; set; } = "";
    [JsonPropertyName("quality")] public string? Quality { get; set; }
}

/// <summary>What the service offers for one photo now: the operations, the spend right and the photo's revision.</summary>
public sealed class PhotoEnhanceCapabilities
{
    [JsonPropertyName("photoKind")] public string PhotoKind { get; set; } = "";
    [JsonPropertyName("primary")] public string? Primary { get; set; }
    [JsonPropertyName("operations")] public List<PhotoEnhanceOperationCapability> Operations { get; set; } = new();
    [JsonPropertyName("photoRevision")] public string PhotoRevision { get; set; } = "";
    /// <summary>
    /// Feature reads "on" and CanSpend reads false when the response leaves them out.
    /// </summary>
    [JsonPropertyName("feature")] public string Feature { get; set; } = "on";
    [JsonPropertyName("canSpend")] public bool CanSpend { get; set; }
    [JsonPropertyName("storageMode")] public string StorageMode { get; set; } = "";
    /// <summary>
    /// Null when the response names no running job for the photo.
    /// </summary>
    [JsonPropertyName("activeJobId")] public string? ActiveJobId { get; set; }
}

public sealed class PhotoEnhanceOperationCapability
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("available")] public bool Available { get; set; }
    /// <summary>
    /// Chip and Billing are read as flags and labels for each operation; Available says whether it
    /// can be requested now.
    /// </summary>
    [JsonPropertyName("chip")] public bool Chip { get; set; }
    [JsonPropertyName("billing")] public string Billing { get; set; } = "";
}
