/*
 * Turns a failed Cognito HTTP response into a typed exception, keeping the short error type and
 * message from the JSON body. A subclass carries an auth challenge that the caller did not expect,
 * along with its session and parameters so the caller can continue it.
 */
using System.Text.Json;

namespace Garvora.Auth.Aws;

public class CognitoApiException : Exception
{
    public CognitoApiException(string errorType, string message) : base(message) => ErrorType = errorType;

    public string ErrorType { get; }

    public static CognitoApiException Parse(int status, string body)
    {
        System.Text.Json.Nodes.JsonObject? j = null;
        // A body that is not valid JSON, or is JSON but not an object, leaves j null, so both
        // lookups below fall back to the status code.
        try { j = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject; }
        catch (JsonException) { }

        var type = Net.JsonRead.Str(j, "__type");
        // Keeps only the text after the last '#', so "a#NotAuthorizedException" becomes
        // "NotAuthorizedException". With no '#', LastIndexOf gives -1, the slice starts at 0, and
        // the whole value is kept.
        if (type is not null) type = type[(type.LastIndexOf('#') + 1)..];
        var msg = Net.JsonRead.Str(j, "message") ?? Net.JsonRead.Str(j, "Message");
        // For example, a 500 response with an empty body gives the type and message "HTTP 500".
        return new CognitoApiException(type ?? $"HTTP {status}", msg ?? $"HTTP {status}");
    }
}

public sealed class CognitoChallengeException : CognitoApiException
{
    public CognitoChallengeException(string challengeName, string? session,
        IReadOnlyDictionary<string, string> parameters)
        : base("UnexpectedChallenge", $"Unexpected challenge: {challengeName}")
    {
        ChallengeName = challengeName;
        Session = session;
        ChallengeParameters = parameters;
    }

    public string ChallengeName { get; }
    public string? Session { get; }
    public IReadOnlyDictionary<string, string> ChallengeParameters { get; }
    public const string SoftwareTokenMfa = "SOFTWARE_TOKEN_MFA";
}
