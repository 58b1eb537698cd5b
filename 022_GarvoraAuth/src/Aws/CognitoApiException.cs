using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Aws;

/// <summary>An Amazon API error: the error type from Amazon's <c>__type</c> and its message.
/// When the body carries neither, both fall back to the HTTP status.</summary>
public class CognitoApiException(string errorType, string message) : Exception(message) {
    public string ErrorType { get; } = errorType;

    public static CognitoApiException Parse(int status, string body) {
        JsonObject? o = null;
        // A body that is not JSON, or is JSON but not an object, leaves o null, and the status
        // fallback below applies.
        try { o = JsonNode.Parse(body) as JsonObject; } catch (System.Text.Json.JsonException) { }
        var type = JsonRead.Str(o, "__type");
        // Keeps only the part after the last '#', so "a.b#SomeError" becomes "SomeError". With no
        // '#', LastIndexOf gives -1 and the whole string is kept.
        if (type != null) type = type[(type.LastIndexOf('#') + 1)..];
        // Both casings of the message key are accepted, and the lowercase one wins when both are
        // present.
        var message = JsonRead.Str(o, "message") ?? JsonRead.Str(o, "Message");
        return new CognitoApiException(type ?? $"HTTP {status}", message ?? $"HTTP {status}");
    }
}

/// <summary>
/// The service answered with a challenge this client did not expect. It carries the
/// challenge name, the session and the challenge parameters so a caller can answer it.
/// </summary>
public sealed class CognitoChallengeException(
    string challengeName, string session, IReadOnlyDictionary<string, string> parameters)
    : CognitoApiException("UnexpectedChallenge", "Unexpected challenge: " + challengeName) {
    public const string SoftwareTokenMfa = "SOFTWARE_TOKEN_MFA";

    public string ChallengeName { get; } = challengeName;
    public string Session { get; } = session;
    public IReadOnlyDictionary<string, string> ChallengeParameters { get; } = parameters;
}
