/*
 * Embeds JWKS text listing two OKP Ed25519 keys marked for signature use with EdDSA. The text is
 * indented with newlines, so StrictJson.Parse accepts it but Jcs.ParseCanonical rejects it.
 */
namespace Garvora.Sync;

/// <summary>Public verification keys for offline grants.</summary>
public static class OfflineGrantKeys
{
    public const string Jwks = "{\n  \"keys\": [\n    {\n      \"kty\": \"OKP\",\n      \"crv\": \"Ed25519\",\n      \"kid\": \"aws-2026-09-a\",\n      \"x\": \"0tPnII1LpKJ-iRuqBz-XBVbhORpb_Iifh0u6e52uW7c\",\n      \"use\": \"sig\",\n      \"alg\": \"EdDSA\"\n    },\n    {\n      \"kty\": \"OKP\",\n      \"crv\": \"Ed25519\",\n      \"kid\": \"yc-2026-09-a\",\n      \"x\": \"tILBrlhjevPWUNxP1qS9vJc1G3qMI_8Ro3fwqpL3bqk\",\n      \"use\": \"sig\",\n      \"alg\": \"EdDSA\"\n    }\n  ]\n}";
}
