using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvora.Sync.Autonomy;

/// <summary>06b §8: BridgeTimeFrameBody v1 the bridge signs over bridge time
/// (refMs).</summary>
public sealed record BridgeTimeFrameBody(
    long RefMs, long HwmMs, string Status, string InstallationId,
    long DeviceEpoch, long Iat, string Nonce);

/// <summary>06b §8: the anchor frame — the phone's only source of watch
/// time, a JWS ES256.</summary>
public static class BridgeTimeFrame
{
    public const string Typ = "garvora-bridge-time-v1+jws";
    public const long MaxRttMs = 2000L;

    /// <summary>
    /// Verify the bridge-signed JWS against the pair-bound bridge pubkey and
    /// the holder nonce. Returns (body, "") or (null, reasonCode).
    /// </summary>
    public static (BridgeTimeFrameBody? body, string? err) Verify(string jws,
        ECParameters pub, string nonce)
    {
        // A compact JWS has exactly three dot-separated parts: header, payload, signature; any
        // other count is rejected before decoding.
        var parts = jws.Split('.');
        if (parts.Length != 3) return (null, "frame_malformed");
        Dictionary<string, object?> hdr, m;
        byte[] sig;
        try
        {
            hdr = StrictJson.Parse(B64u.Decode(parts[0])) as Dictionary<string, object?>
                  ?? throw AutonomyException.Of("frame_malformed");
            sig = B64u.Decode(parts[2]);
        }
        catch (AutonomyException) { return (null, "frame_malformed"); }
        // ES256 signatures are the raw 64-byte r||s pair, so any other length is malformed before
        // verification is attempted.
        if (JsonFields.Str(hdr, "alg") != "ES256" || JsonFields.Str(hdr, "typ") != Typ
            || sig.Length != 64)
            return (null, "frame_malformed");
        // The signature covers the encoded header and payload text exactly as received, so they
        // are not re-serialised before verifying.
        var signing = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!EcKeys.VerifyEs256(pub, signing, sig)) return (null, "frame_signature");
        // The payload is parsed only after the signature checks out, so unsigned content never
        // reaches the JSON parser.
        try
        {
            m = StrictJson.Parse(B64u.Decode(parts[1])) as Dictionary<string, object?>
                ?? throw AutonomyException.Of("frame_malformed");
        }
        catch (AutonomyException) { return (null, "frame_malformed"); }
        var body = new BridgeTimeFrameBody(
            Num(m, "refMs"), Num(m, "hwmMs"), JsonFields.Str(m, "status") ?? "",
            JsonFields.Str(m, "installationId") ?? "", Num(m, "deviceEpoch"),
            Num(m, "iat"), JsonFields.Str(m, "nonce") ?? "");
        // Missing or non-integer fields read as 0, so an absent "v" or "refMs" fails here rather
        // than producing a body.
        if (Num(m, "v") != 1 || body.RefMs <= 0 || body.Status.Length == 0)
            return (null, "frame_malformed");
        // An empty nonce is rejected even if the caller also passed an empty one.
        if (body.Nonce.Length == 0 || body.Nonce != nonce)
            return (null, "frame_nonce");
        return (body, "");
    }

    /// <summary>06b §11.3: the RTT-midpoint ClockReference the phone derives
    /// from a verified frame. Frame bound to a different pairing or
    /// RTT &gt; 2s rejected.</summary>
    public static (ClockReference? reference, string? err) ToReference(
        BridgeTimeFrameBody f, string certInstallationId, long certEpoch, long rttMs)
    {
        if (f.InstallationId != certInstallationId
            || f.DeviceEpoch != certEpoch)
            return (null, "frame_foreign");
        // The reference is shifted by half the round trip: refMs 1,000,000 with rttMs 300 gives
        // 1,000,150. Odd RTTs round down.
        if (rttMs is < 0 or > MaxRttMs) return (null, "frame_rtt");
        return (new ClockReference("bridge",
            f.RefMs + (rttMs / 2), f.HwmMs, f.Status), "");
    }

    /// <summary>
    /// Only a long counts; a missing key, a string or a non-integer value yields 0.
    /// </summary>
    private static long Num(Dictionary<string, object?> m, string k)
        => m.GetValueOrDefault(k) is long l ? l : 0;
}
