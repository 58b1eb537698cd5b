using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Auth.Login;

/// <summary>PKCE pair for the device-code flow. The verifier stays on this device; only the
/// S256 challenge goes over the wire.</summary>
public static class DeviceCodePkce
{
    /// <summary>A fresh 256-bit unpadded-base64url verifier (the shape RFC 7636 requires).</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>S256 challenge = base64url(SHA-256(verifier)).</summary>
    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// RFC 7636 base64url: padding dropped, '+' becomes '-', '/' becomes '_'; 32 bytes encode to 43
    /// characters.
    /// </summary>
    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
