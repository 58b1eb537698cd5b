/*
 * Turns raw response bodies from the account host API into typed records. Object parses the text
 * once. Every parser then reads fields from the resulting object, which may be null, through
 * JsonRead helpers. Missing optional data becomes a default, and missing required data turns the
 * whole result into null. Bootstrap dispatches on the HTTP status and on the body's status phase,
 * and hands non-2xx or unparsable replies to Failure. Failure derives the error code, the retry
 * flag and the detail fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Account;

/// <summary>Typed account host-API parsers.</summary>
public static class AccountLifecycleParse
{
    /// <summary>
    /// Returns null for null, empty or whitespace text, for malformed JSON, and for valid JSON
    /// whose root is not an object (for example "[1]" or "42"). Callers therefore only need to
    /// check for null.
    /// </summary>
    public static JsonObject? Object(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null unless app, cloud and brand are all non-blank. Country entries missing code,
    /// cloud or brand are dropped without error.
    /// </summary>
    public static BootstrapOptions? Options(string? raw)
    {
        var o = Object(raw);
        var app = JsonRead.NonBlank(o, "app");
        var cloud = JsonRead.NonBlank(o, "cloud");
        var brand = JsonRead.NonBlank(o, "brand");
        if (app is null || cloud is null || brand is null) return null;

        var countries = new List<SignupCountry>();
        foreach (var value in Array(o, "countries").OfType<JsonObject>())
        {
            var code = JsonRead.NonBlank(value, "code");
            var countryCloud = JsonRead.NonBlank(value, "cloud");
            var countryBrand = JsonRead.NonBlank(value, "brand");
            if (code is not null && countryCloud is not null && countryBrand is not null)
                countries.Add(new SignupCountry(code.ToUpperInvariant(), countryCloud, countryBrand, JsonRead.NonBlank(value, "currency")));
        }

        var types = new List<BusinessTypeChoice>();
        foreach (var value in Array(o, "businessTypes").OfType<JsonObject>())
        {
            var id = JsonRead.NonBlank(value, "id");
            if (id is null) continue;
            // A missing labelKey is built from the id, so id "salon" gives
            // "ownerSignup.businessType.salon". A missing group becomes the empty string.
            types.Add(new BusinessTypeChoice(id, JsonRead.NonBlank(value, "group") ?? "", JsonRead.NonBlank(value, "labelKey") ?? "ownerSignup.businessType." + id));
        }

        var freePlan = JsonRead.Obj(o, "freePlan");
        // The free plan is null only when the freePlan object is absent. Inside it, the id
        // defaults to "free" and the shown limits default to an empty array.
        FreePlanInfo? free = freePlan is null
            ? null
            : new FreePlanInfo(
                JsonRead.NonBlank(freePlan, "id") ?? "free",
                Limits(JsonRead.Obj(freePlan, "limits")),
                JsonRead.Strings(freePlan, "shownLimits") ?? System.Array.Empty<string>());
        var test = JsonRead.Obj(o, "testSignup");
        // The comparison with true makes a null result from JsonRead.Bool count as not allowed.
        TestSignupInfo? testSignup = test is null ? null : new TestSignupInfo(JsonRead.Bool(test, "allowed") == true, JsonRead.NonBlank(test, "emailPattern"));
        var legal = JsonRead.Obj(o, "legal");
        // Both method lists fall back to email/password alone when absent.
        var authMethods = JsonRead.Strings(o, "authMethods") ?? new[] { "email_password" };
        var signupMethods = (JsonRead.Strings(o, "signupMethods") ?? new[] { "email_password" }).ToList();
        return new BootstrapOptions(
            app,
            cloud,
            brand,
            JsonRead.Bool(o, "registrationOpen") == true,
            authMethods,
            signupMethods,
            countries,
            JsonRead.NonBlank(o, "suggestedCountry")?.ToUpperInvariant(),
            types,
            free,
            testSignup,
            new LegalLinks(JsonRead.NonBlank(legal, "termsUrl"), JsonRead.NonBlank(legal, "privacyUrl"), JsonRead.NonBlank(legal, "accountDeletionUrl")));
    }

    public static BootstrapReply Bootstrap(int status, string? raw, int? retryAfterSec = null)
    {
        var o = Object(raw);
        // The success path needs both a 2xx status and an object body. A 200 with unparsable text
        // falls through to Failure.
        if (status is >= 200 and < 300 && o is not null)
        {
            var phase = JsonRead.NonBlank(o, "status");
            var next = JsonRead.NonBlank(o, "nextAction") ?? "none";
            switch (phase)
            {
                case "completed":
                    var location = JsonRead.NonBlank(o, "locationId");
                    // A completed reply without a locationId is treated as an invalid response,
                    // marked retryable.
                    return location is null
                        ? new BootstrapReply.Failed(new AccountApiFailure(status, AccountApiFailure.InvalidResponse, true))
                        : new BootstrapReply.Completed(
                            location,
                            next,
                            JsonRead.NonBlank(o, "ownerId"),
                            JsonRead.Bool(o, "existing") == true,
                            Plan(JsonRead.Obj(o, "plan")),
                            JsonRead.Obj(o, "profilePatch") is { } patch ? (JsonObject) patch.DeepClone() : null);
                case "pending":
                case "failed_retryable":
                    // The poll delay defaults to 2 seconds and is clamped to 1..60, so 0 becomes 1
                    // and 300 becomes 60.
                    var pollAfter = Int(o, "pollAfter") ?? 2;
                    return new BootstrapReply.InProgress(phase, JsonRead.NonBlank(o, "stage"), Math.Clamp(pollAfter, 1, 60), JsonRead.NonBlank(o, "operationId"), next);
                case "absent":
                    // An absent account with no next action is steered to "continue_setup".
                    return new BootstrapReply.Absent(next == "none" ? "continue_setup" : next);
                default:
                    // Unknown or missing phase values, including a 2xx body with no status field,
                    // become invalid_response.
                    return new BootstrapReply.Failed(new AccountApiFailure(status, AccountApiFailure.InvalidResponse, true));
            }
        }
        return new BootstrapReply.Failed(Failure(status, raw, retryAfterSec));
    }

    public static AccountApiFailure Failure(int status, string? raw, int? retryAfterSec = null)
    {
        var o = Object(raw);
        var error = JsonRead.Obj(o, "error");
        var details = JsonRead.Obj(error, "details");
        // The code is taken from error.code, then from the top-level code, then built as "http_"
        // plus the status. A bare 503 therefore gives "http_503".
        var code = JsonRead.NonBlank(error, "code") ?? JsonRead.NonBlank(o, "code") ?? "http_" + status;
        bool retryable;
        // An explicit error.retryable wins. Otherwise status 0 and 429 are retryable, as is any
        // 5xx: 404 gives false and 502 gives true.
        if (JsonRead.Bool(error, "retryable") is { } explicitRetryable) retryable = explicitRetryable;
        else switch (status)
        {
            case 0:
            case 429:
                retryable = true;
                break;
            default:
                retryable = status >= 500;
                break;
        }
        List<string>? scopes = null;
        // Only non-empty string entries of details.allowedScopes are kept; numbers and objects are
        // dropped. Scopes stay null when the array is absent.
        if (details is not null
            && details.TryGetPropertyValue("allowedScopes", out var scopesNode)
            && scopesNode is System.Text.Json.Nodes.JsonArray items)
            scopes = items
                .OfType<JsonValue>()
                .Select(v => v.TryGetValue(out string? id) ? id : null)
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .ToList();
        // Every detail field is null when the error has no details object. retryAfterSec is passed
        // through unchanged from the caller.
        return new AccountApiFailure(
            status,
            code,
            retryable,
            retryAfterSec,
            details is null ? null : JsonRead.NonBlank(details, "reason"),
            details is null ? null : JsonRead.Strings(details, "fields"),
            details is null ? null : JsonRead.NonBlank(details, "nextAction"),
            details is null ? null : JsonRead.NonBlank(details, "cloud"),
            details is null ? null : JsonRead.NonBlank(details, "brand"),
            details is null ? null : JsonRead.NonBlank(details, "app"),
            scopes,
            details is null ? null : JsonRead.NonBlank(details, "currentAckVersion"),
            details is null ? null : Int(details, "maxAuthAgeSeconds"));
    }


    /// <summary>
    /// Returns null unless deletionId, a state that DeletionStates.Of accepts, expectedCompletionAt
    /// and statusSecret are all present. Callers therefore never receive a partial acceptance.
    /// </summary>
    public static DeletionAccepted? Accepted(string? raw)
    {
        var o = Object(raw);
        var id = JsonRead.NonBlank(o, "deletionId");
        var state = DeletionStates.Of(JsonRead.NonBlank(o, "state"));
        var expectedAt = JsonRead.NonBlank(o, "expectedCompletionAt");
        var secret = JsonRead.NonBlank(o, "statusSecret");
        return id is null || state is null || expectedAt is null || secret is null
            ? null
            : new DeletionAccepted(id, state.Value, expectedAt, secret);
    }

    public static DeletionStatus? Status(string? raw) => Status(Object(raw));

    public static DeletionStatus? Status(JsonObject? o)
    {
        // Without a state that DeletionStates.Of accepts, no status is produced at all.
        if (DeletionStates.Of(JsonRead.NonBlank(o, "state")) is not { } state) return null;
        var checkpoints = new Dictionary<string, bool>(StringComparer.Ordinal);
        var checkpointsObject = JsonRead.Obj(o, "checkpoints");
        if (checkpointsObject is not null)
            foreach (var (k, v) in checkpointsObject)
                if (v is JsonValue value && value.TryGetValue<bool>(out var flag)) checkpoints[k] = flag;
        return new DeletionStatus(
            state,
            JsonRead.NonBlank(o, "completedAt"),
            checkpoints,
            JsonRead.Strings(o, "retainedCategories") ?? System.Array.Empty<string>(),
            JsonRead.NonBlank(o, "refundStatus") ?? "none");
    }

    /// <summary>
    /// Returns null when the plan has no id. The plan counts as paid only for a literal true.
    /// </summary>
    private static PlanInfo? Plan(JsonObject? o)
    {
        var id = JsonRead.NonBlank(o, "id");
        return id is null ? null : new PlanInfo(id, JsonRead.Bool(o, "paid") == true, Limits(JsonRead.Obj(o, "limits")));
    }

    /// <summary>
    /// Keeps only numeric values that are whole numbers, so 5 and 5.0 both become 5 while 5.5 is
    /// skipped. An absent object yields an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, long> Limits(JsonObject? o)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        if (o is null) return result;
        foreach (var (key, node) in o)
        {
            if (node is not JsonValue value) continue;
            long parsed;
            if (!value.TryGetValue<long>(out parsed))
            {
                // The assignment inside the condition casts the double, and the comparison rejects
                // any value the cast changed, such as 5.5 truncating to 5.
                if (!value.TryGetValue<double>(out var doubleValue) || (parsed = (long)doubleValue) != doubleValue) continue;
            }
            result[key] = parsed;
        }
        return result;
    }

    /// <summary>
    /// A missing key or a non-array value yields an empty sequence, so the foreach loops need no
    /// null check.
    /// </summary>
    private static IEnumerable<JsonNode?> Array(JsonObject? o, string key) =>
        o is not null && o.TryGetPropertyValue(key, out var node) && node is JsonArray array ? array : new JsonArray();

    internal static int? Int(JsonObject? o, string key)
    {
        if (o is null || !o.TryGetPropertyValue(key, out var node) || node is not JsonValue value) return null;
        if (value.TryGetValue<int>(out var int32)) return int32;
        // Fractional numbers are truncated toward zero, so 2.9 gives 2. Numeric strings such as
        // "15" are also accepted.
        if (value.TryGetValue<double>(out var dbl)) return (int)dbl;
        if (value.TryGetValue<string>(out var s) && int.TryParse(s, out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Accepts Retry-After only as whole seconds after trimming, so " 30 " gives 30. The date form
    /// and negative values yield null.
    /// </summary>
    internal static int? RetryAfter(AuthReply r)
    {
        var raw = r.Header("Retry-After")?.Trim();
        return raw is not null && int.TryParse(raw, out var seconds) && seconds >= 0 ? seconds : null;
    }
}
