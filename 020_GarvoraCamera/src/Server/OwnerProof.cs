using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Camera.Data;

namespace Garvora.Camera.Server;

/// <summary>
/// Lets the phone tell this camera apart from a stranger before it shows one a pin.
/// </summary>
/// <remarks>
/// The phone sends a fresh nonce with what it believes this camera's ids and certificate
/// fingerprint to be; the camera echoes the nonce and says whether all three match.
/// </remarks>
public static class OwnerProof
{
    const int V = 1;

    static readonly Regex Hex32 = new("^[0-9a-fA-F]{32}$");

    // A malformed request. A well-formed one always gets a 200 with its verdict in "confirm".
    static readonly (int Status, string Body) Bad = (400, "{\"ok\":false,\"error\":\"bad request\"}");

    /// <param name="own">
    /// What this camera knows about itself, compared field by field with what the phone sent.
    /// </param>
    public static (int Status, string Body) Answer(string? body, Own own)
    {
        var fields = Json.ParseObject(body);
        if (fields is null)
            return Bad;

        var nonce = Json.Str(fields, "nonce");
        // A "v" sent as the string "1" is rejected even if it parses to the right number; only the
        // JSON number 1 passes.
        if (Json.IntOf(fields, "v") != V || Json.IsString(Json.Prim(fields, "v"))
            || nonce is null || !Hex32.IsMatch(nonce))
            return Bad;

        // The phone knows which camera it reached and which of its devices it wants.
        var confirm = Same(Json.Str(fields, "cameraId"), own.CameraId)
            & Same(Json.Str(fields, "deviceId"), own.DeviceId)
            // It reads the fingerprint off the TLS handshake, so the two can only disagree when
            // something is in the way.
            & Same(Json.Str(fields, "certFingerprint")?.ToUpperInvariant(),
                own.CertFingerprint?.ToUpperInvariant());

        // The nonce echoed is the one checked against the pattern, so the phone can tie this
        // answer to its own request.
        return (200, new JsonObject
        {
            ["v"] = V,
            ["nonce"] = nonce,
            ["confirm"] = confirm,
        }.ToJsonString(Json.Compact));
    }

    /// <summary>
    /// An empty or missing claim never matches, even when the camera's own value is also empty; a
    /// null fingerprint on the camera side always makes confirm false.
    /// </summary>
    static bool Same(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && b is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>What the camera knows about itself, for the phone's claims to be checked against.</summary>
    public sealed record Own(string CameraId, string DeviceId, string? CertFingerprint);
}
