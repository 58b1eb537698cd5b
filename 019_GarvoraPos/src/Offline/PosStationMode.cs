/*
 * Chooses how the point of sale starts: cloud when signed in, station mode when a dormant account
 * matches a usable station, otherwise sign-in. The probe and account helpers return null or false
 * instead of throwing. The async helpers still let cancellation through. PosSessionView can report
 * a dormant session as signed in when a caller-supplied switch allows it.
 */
using System.Text.Json;
using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Offline;

public sealed record PosStationProbe(
    bool Provisioned,
    bool KeyOk,
    bool DeviceRevoked,
    long Exp,
    string? Brand,
    string? OwnerId,
    int PinReady);

public sealed record PosStationAccount(string Brand, string OwnerId);

public static class PosStationMode
{
    public static PosStart Decide(bool signedIn, PosStationAccount? dormant, PosStationProbe? probe, long nowSec)
    {
        if (signedIn) return PosStart.Cloud;
        // Station mode needs both a dormant account and a probe. Brand is compared ignoring case,
        // but owner ids must match exactly.
        if (dormant is not null && probe is not null && Usable(probe, nowSec)
            && string.Equals(probe.Brand, dormant.Brand, StringComparison.OrdinalIgnoreCase)
            && probe.OwnerId == dormant.OwnerId)
            return PosStart.Station;
        return PosStart.SignIn;
    }

    /// <summary>
    /// Every check must pass, and expiry is exclusive: with Exp 1000, nowSec 1000 fails. At least
    /// one operator needs a ready PIN.
    /// </summary>
    public static bool Usable(PosStationProbe p, long nowSec)
        => p.Provisioned && p.KeyOk && !p.DeviceRevoked && nowSec < p.Exp && p.PinReady > 0;

    public static PosStationProbe? Probe(PosStation? st)
    {
        if (st is null) return null;
        try
        {
            var r = st.Readiness();
            // KeyOk means the key is present and not lost. PinReady counts the operators whose PIN
            // is ready.
            return new PosStationProbe(r.Provisioned, r.KeyPresent && !r.KeyLost, r.DeviceRevoked,
                r.BundleExp, st.State.Brand, st.State.OwnerId, st.Operators().Count(o => o.PinReady));
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike CurrentAccountAsync, this returns null unless the session is dormant. An empty owner
    /// id also gives null.
    /// </summary>
    public static async Task<PosStationAccount?> DormantAccountAsync(SessionManager sessions)
    {
        if (!sessions.IsDormant) return null;
        try
        {
            var owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
            return string.IsNullOrEmpty(owner) ? null : new PosStationAccount(sessions.Brand.Domain, owner);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    public static async Task<PosStationAccount?> CurrentAccountAsync(SessionManager sessions)
    {
        try
        {
            var owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
            return string.IsNullOrEmpty(owner) ? null : new PosStationAccount(sessions.Brand.Domain, owner);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Returns true only when the stored JSON has a top-level Certificate property, matched
    /// ignoring case, that holds a non-empty string. Missing, empty or unparsable data gives false.
    /// </summary>
    public static bool HasProvisionedStation(ISecretStore secrets)
    {
        try
        {
            var json = new SecretPosStationStore(secrets).Load();
            if (json is null || json.Length == 0) return false;
            using var doc = JsonDocument.Parse(json);
            // The first property matching the name decides the result.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (string.Equals(p.Name, "Certificate", StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 };
            return false;
        }
        catch { return false; }
    }
}

public sealed class PosSessionView : ISessionProviding
{
    private readonly SessionManager _inner;
    private readonly Func<bool> _allowDormant;

    public PosSessionView(SessionManager inner, Func<bool> allowDormant)
    {
        _inner = inner;
        _allowDormant = allowDormant;
    }

    /// <summary>
    /// If the session is signed in, _allowDormant is never called. Otherwise the session must be
    /// dormant and _allowDormant must return true.
    /// </summary>
    public async Task<bool> IsSignedInAsync(CancellationToken ct = default) =>
        await _inner.IsSignedInAsync(ct).ConfigureAwait(false) || (_inner.IsDormant && _allowDormant());

    /// <summary>
    /// These members pass straight through to the wrapped manager.
    /// </summary>
    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => _inner.CurrentUserSubAsync(ct);
    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => _inner.CurrentIdTokenAsync(ct);
    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => _inner.CurrentOwnerIdAsync(ct);
    public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => _inner.CurrentRoleAsync(ct);
    public Task<string?> CurrentNameAsync(CancellationToken ct = default) => _inner.CurrentNameAsync(ct);
    public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => _inner.CurrentEmailAsync(ct);

    public Garvora.Core.Config.BrandInfo Brand => _inner.Brand;
}
