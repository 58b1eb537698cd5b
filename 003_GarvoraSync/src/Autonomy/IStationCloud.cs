using System.Text.Json.Nodes;
using Garvora.Core.Sync;
using Garvora.Core.Validation;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// ADR 0016 M2 transport seam mirroring the four autonomy admin endpoints
/// (<c>/admin/storage/autonomy/*</c>); the HTTP binding lives in
/// <see cref="StationCloudClient"/>. Admin/owner requests, independent of
/// the normal API gate. The pre-auth Firestore-free station PoP branch:
/// request the one-shot challenge, sign <c>npos1.&lt;base64url(utf8(json))&gt;</c>
/// with the device key (the admin PoP v2 pattern), then
/// <see cref="StationChallengeAsync"/> /
/// <see cref="StationRefreshAsync"/> with <c>{kid,sig}</c> — the locally
/// generated <c>locationId</c> must match its signed claim.
/// </summary>
public interface IStationCloud
{
    /// <summary>
    /// Token-exchange + ownerId resolution + installation-trial arming for
    /// first-station bootstrap / Rebind. Registered owner required.
    /// </summary>
    Task<StationRegisterChallenge> RegisterChallengeAsync(
        string locationId, string installationId, CancellationToken ct = default);

    /// <summary>
    /// Sign-in cert bootstrap (ADR 0012): owner PoP branch for the first
    /// station (then <see cref="StationDocs.Kitchen"/> is null and
    /// KITCHEN stays locked until a kitchen relogin), kitchen-staff PoP
    /// branch once <c>backoffice.firestore.rules.js</c> rev 3 is deployed
    /// (then the kitchen fields carry the snapshot). fcmToken is
    /// deliberately absent (ADR 0013; not Android-writable).
    /// </summary>
    /// <param name="label">device label (Backoffice dropped generateId).</param>
    Task<StationDocs> RegisterAsync(
        string pop, string label, string role,
        CancellationToken ct = default);

    /// <summary>
    /// One-shot station PoP challenge (Firestore-free; the station key
    /// still changes only via Rebind). <paramref name="locationId"/> and
    /// <paramref name="installationId"/> are the device's self-generated
    /// v4 locally-owned UUIDv4s; PoP registration requires the returned
    /// claim to echo both.
    /// </summary>
    Task<string> StationChallengeAsync(
        string brand, string ownerId, string locationId, string installationId,
        CancellationToken ct = default);

    /// <summary>Station PoP-authenticated rotation-docs refresh.</summary>
    Task<StationDocs> StationRefreshAsync(
        string pop, CancellationToken ct = default);
}

/// <summary>Register/rebind challenge (storage-admin-route.js).</summary>
public sealed record StationRegisterChallenge(
    string Challenge, long Exp, string OwnerId, string Brand);

/// <summary>
/// Rotated station cert documents (docRota.js / docRegister rotaDocs).
/// <paramref name="Role"/> = the CF-attested device role minted into the
/// station cert body's <c>r</c> claim (station-cert-role-discrim,
/// storage-admin-route.js): <c>"kitchen"</c> → the downstream ingress
/// projection surface (KitchenProjection; SignedEndpoint's LAN
/// cert-install guard, which byte-equals the role out of the signed
/// bytes, accepts the pair); anything else → <c>"pos"</c> (full POS
/// allow-list; absent/unknown Role values parse as "pos").
/// <paramref name="Kitchen"/> = the signed-in kitchen snapshot admitted by
/// the role=kitchen cert branch (roster + backend-eligible role and isActive
/// pins, captured inside the cert waitUntil so it shares the cert iat) —
/// StationLifecycle commits it with the cert (KitchenSnapshot namespace;
/// null → no KITCHEN here, stale kitchen pin purged). Kitchen certs carry no
/// fcm rotation (browser parity).
/// </summary>
public sealed record StationDocs(
    string CertificateJson,
    string TrustJson,
    IReadOnlyList<string> Revocations,
    long RevocationsVersion,
    long DeviceEpoch,
    string Role,
    StationKitchenDocs? Kitchen);

/// <summary>
/// Kitchen rotation snapshot (docRota.js): the current ROSTER_V1 bytes,
/// UTF-8-encoded by <see cref="StationCloudClient"/> for the
/// StationLifecycle <c>kitchenPath</c> commit — raw UTF-8 bytes per
/// ADR 0012 (the hz JSON string round-trips the UTF-8 bytes exactly;
/// formatter responsibility), plus the eligible-only backend staffDoc.pin
/// map keyed by sub (sanitized; every eligible+isActive sub has an entry
/// by construction — the endpoint returns kitchen null rather than a
/// partial snapshot).
/// </summary>
public sealed record StationKitchenDocs(
    string RosterJson,
    IReadOnlyDictionary<string, string> Pins);

/// <summary>
/// StatusCode is 0 when no request was made (no_api_base), 401 for a missing session, 200 for a
/// malformed success body, and otherwise the HTTP status.
/// </summary>
public sealed class StationCloudException(int statusCode, string error) : Exception($"{statusCode} {error}")
{
    public int StatusCode { get; } = statusCode;
    public string Error { get; } = error;
}
