/*
 * Carries a yc-auth failure as a code, an HTTP status and an optional retry delay; Parse builds
 * one from an error reply's status and body.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Yc;

/// <summary>Thrown when YC Auth rejects a call. <see cref="Code"/> is the server's stable token.</summary>
public class YcAuthException : Exception {
    public YcAuthException(string code, string message, int status = 0, int? retryAfterSec = null)
        : base(message) {
        Code = code;
        Status = status;
        RetryAfterSec = retryAfterSec;
    }

    public string Code { get; }
    public int Status { get; }
    public int? RetryAfterSec { get; }

    /// <summary>True for the login-code family of failures.</summary>
    public bool IsLoginCode => Code is "pin_required" or "invalid_pin" or "expired_code" or "login_code_inactive";

    public static YcAuthException Parse(int status, string body, int? retryAfterSec = null) {
        JsonObject? obj = null;
        // A body that is not JSON, or is JSON but not an object, leaves obj null, so both code and
        // message fall back.
        try { obj = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }
        string code = JsonRead.Str(obj, "code")?.Trim() ?? "";
        var message = JsonRead.Str(obj, "error")?.Trim() is { Length: > 0 } e ? e : $"HTTP {status}";
        // A 429 always gets the code too_many_requests, whatever code the body had.
        if (status == 429)
            return new YcAuthException("too_many_requests", message, status, retryAfterSec);
        // With no code in the body the status stands in: a 503 with body "oops" gives code
        // "http_503" and message "HTTP 503".
        return new YcAuthException(code.Length == 0 ? $"http_{status}" : code, message, status, retryAfterSec);
    }
}
