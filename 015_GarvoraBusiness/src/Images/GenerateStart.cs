/*
 * Builds the JSON request for an image-generation job and turns HTTP status codes and JSON bodies
 * into closed result types. ParseGenerateStart reads the response to starting a job: it either
 * carries an image at once, hands back a job id, or reports a failure. ParseGenerateJob reads each
 * status check of that job id and yields pending, done or failed. Both parsers check errors in the
 * same order, and both get their image from the shared ImageOf helper.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Images;

public abstract record GenerateStart
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so a switch over Job,
    /// Ready and Failed covers every case.
    /// </summary>
    private GenerateStart() { }

    public sealed record Job(string JobId) : GenerateStart;
    public sealed record Ready(string Image) : GenerateStart;
    public sealed record Failed(AiFailure Kind, string Detail) : GenerateStart;
}

public abstract record GenerateJob
{
    /// <summary>
    /// As with GenerateStart, only Pending, Done and Failed can derive from this type.
    /// </summary>
    private GenerateJob() { }

    public sealed record Pending : GenerateJob;
    public sealed record Done(string Image) : GenerateJob;
    public sealed record Failed(AiFailure Kind, string Detail) : GenerateJob;
}

/// <summary>
/// Pure wire/result logic for the image-generation job. Kept separate and
/// static so the status mapping, the bucket derivation, and the image
/// extraction are verifiable without a live service.
/// </summary>
public static class AiImageContract
{
    /// <summary>
    /// The storage <em>bucket name</em> of an images base. A base may be
    /// written as a bare bucket host or as an http(s) URL; the scheme is
    /// stripped and anything from the first slash on is dropped.
    /// </summary>
    public static string ImagesBucketOf(string imagesBase)
    {
        string host = imagesBase
            .Replace("https://", "", StringComparison.Ordinal)
            .Replace("http://", "", StringComparison.Ordinal);
        int slash = host.IndexOf('/');
        return slash >= 0 ? host[..slash] : host;
    }

    public static JsonObject GenerateRequest(
        string style, string dishName,
        string? description, string? userPrompt,
        string? itemId, string? categoryId,
        string? language)
    {
        JsonObject request = new JsonObject();
        // Ids and language that are null, empty or whitespace-only are left out of the request
        // rather than sent as blanks.
        if (!string.IsNullOrWhiteSpace(itemId)) request["itemId"] = itemId;
        if (!string.IsNullOrWhiteSpace(categoryId)) request["categoryId"] = categoryId;
        request["dishName"] = dishName.Trim();
        string? trimmedDescription = description?.Trim();
        if (trimmedDescription is { Length: > 0 }) request["description"] = trimmedDescription;
        string? trimmedPrompt = userPrompt?.Trim();
        if (trimmedPrompt is { Length: > 0 }) request["userPrompt"] = trimmedPrompt;
        request["style"] = style;
        // The aspect ratio is always fixed to square, whatever style is given.
        request["aspectRatio"] = "1:1";
        if (!string.IsNullOrWhiteSpace(language)) request["language"] = language;
        return request;
    }

    public static GenerateStart ParseGenerateStart(int code, string body)
    {
        JsonObject? root = BusinessEnv.ParseObject(body);
        string? err = root is null ? null : Wire.Str(root, "error");
        // Budget exhaustion is checked before the 2xx range, so a 402, or a budget error inside a
        // 2xx body, reports Budget instead of a generic failure.
        if (code == 402 || err == "llm_budget_exhausted")
        {
            return new GenerateStart.Failed(AiFailure.Budget, err!);
        }
        if (code is < 200 or > 299)
        {
            return new GenerateStart.Failed(AiFailure.Failed, err ?? $"HTTP {code}");
        }
        // A direct image takes precedence over a job id, so a response carrying both is treated as
        // finished.
        string? image = ImageOf(root);
        if (image is not null) return new GenerateStart.Ready(image);
        string? jobId = root is null ? null : Wire.Str(root, "jobId");
        if (jobId is { Length: > 0 }) return new GenerateStart.Job(jobId);
        return new GenerateStart.Failed(AiFailure.Failed, "No job id returned");
    }

    public static GenerateJob ParseGenerateJob(int code, string body)
    {
        // A 404 or any 5xx counts as still pending, so the caller keeps waiting instead of failing
        // the job.
        if (code == 404 || code >= 500) return new GenerateJob.Pending();
        JsonObject? root = BusinessEnv.ParseObject(body);
        string? err = root is null ? null : Wire.Str(root, "error");
        if (code == 402 || err == "llm_budget_exhausted")
        {
            return new GenerateJob.Failed(AiFailure.Budget, err!);
        }
        if (code is < 200 or > 299)
        {
            return new GenerateJob.Failed(AiFailure.Failed, err ?? $"HTTP {code}");
        }
        string? status = root is null ? null : Wire.Str(root, "status");
        // Any status other than "done" or "error", including a missing one, is read as pending.
        return status switch
        {
            "done" => ImageOf(root) is { } img
                ? new GenerateJob.Done(img)
                : new GenerateJob.Failed(AiFailure.Failed, "No image returned"),
            "error" => new GenerateJob.Failed(AiFailure.Failed,
                err ?? "Image generation failed"),
            _ => new GenerateJob.Pending(),
        };
    }

    private static string? ImageOf(JsonObject? o)
    {
        if (o is null) return null;
        // A non-empty url wins over base64. Raw base64 such as "abc" becomes
        // "data:image/png;base64,abc", while a value that already starts with "data:" is passed
        // through as is.
        string? url = Wire.Str(o, "url");
        if (url is { Length: > 0 }) return url;
        string? b64 = Wire.Str(o, "imageBase64");
        if (b64 is { Length: > 0 })
        {
            return b64.StartsWith("data:", StringComparison.Ordinal)
                ? b64
                : "data:image/png;base64," + b64;
        }
        return null;
    }
}
