using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Yc;

/// <summary>Typed error from the accounts gateway. <c>Code</c> comes from the service
/// (or <c>http_{status}</c> when absent); 429 surfaces <c>too_many_requests</c> with the
/// Retry-After backoff carried alongside.</summary>
public class YcAuthException : Exception
{
    public YcAuthException(string code, string message, int status = 0, int? retryAfterSec = null)
        : base(message)
    {
        Code = code;
        Status = status;
        RetryAfterSec = retryAfterSec;
    }

    public string Code { get; }
    public int Status { get; }

    /// <summary>Retry-After in delta-seconds; null if absent/unparsable/HTTP-date.</summary>
    public int? RetryAfterSec { get; }

    /// <summary>True for the public login-code states shown by the code-login screen; false
    /// for other service errors.</summary>
    public bool IsLoginCode => Code is "pin_required" or "invalid_pin" or "expired_code" or "login_code_inactive";

    /// <summary>Parse a non-2xx branch-accounts body into a typed error.</summary>
    public static YcAuthException Parse(int status, string body, int? retryAfterSec = null)
    {
        JsonObject? obj = null;
        // A non-JSON body or a JSON array leaves obj null, and the status-based fallbacks below
        // apply.
        try { obj = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { /* fall through to HTTP-status fallback */ }
        // A missing or blank code becomes "http_{status}", e.g. a 503 gives "http_503".
        var code = JsonRead.Str(obj, "code")?.Trim() ?? "";
        var message = JsonRead.Str(obj, "error")?.Trim() is { Length: > 0 } e ? e : $"HTTP {status}";
        // 429 always maps to too_many_requests, overriding any service code, so callers match one
        // code and read RetryAfterSec.
        return status == 429
            ? new YcAuthException("too_many_requests", message, status, retryAfterSec)
            : new YcAuthException(code.Length == 0 ? $"http_{status}" : code, message, status, retryAfterSec);
    }
}
