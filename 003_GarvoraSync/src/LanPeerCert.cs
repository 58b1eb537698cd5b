using System.Security.Cryptography;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// Identity of a paired device: its installation, epoch, public key, certificate expiry (Unix
/// seconds) and role.
/// </summary>
public sealed record LanPeerCert(
    string InstallationId,
    long DeviceEpoch,
    EcJwk Jwk,
    string Jkt,
    ECParameters PublicKey,
    long Exp,
    string Role = "pos");
