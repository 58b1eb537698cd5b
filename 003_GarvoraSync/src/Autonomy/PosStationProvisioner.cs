namespace Garvora.Sync.Autonomy;

/// <summary>First-time onboarding and refresh of a POS station against the cloud. <para>
/// Each request to the cloud starts with a single-use challenge, and the station answers it
/// with a proof of possession signed by the key involved.</para></summary>
public sealed class PosStationProvisioner
{
    public const string KeyRevoked = "key_revoked";

    private IPosStationCloud _cloud;
    private PosStation _station;
    private readonly Func<long> _nowSec;

    public PosStationProvisioner(IPosStationCloud cloud, PosStation station, Func<long>? nowSec = null)
    {
        _cloud = cloud;
        _station = station;
        _nowSec = nowSec ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>Register the device key under a fresh single-use challenge. If the stored key
    /// was revoked, it is deleted once and registration retried.</summary>
    public async Task RegisterAsync(string iss, string brand, string locationId, string installationId,
                                    string label, CancellationToken ct = default)
    {
        // Only a 409 with code key_revoked gets the retry, and only one retry; a second revocation
        // or any other error propagates to the caller.
        try
        {
            await RegisterOnceAsync(iss, brand, locationId, installationId, label, ct).ConfigureAwait(false);
        }
        catch (StationCloudException e) when (e.Status == 409 && e.Code == KeyRevoked)
        {
            // The stored key is deleted so the retry does not sign again with the revoked key.
            _station.Keyring.DeleteDeviceKey();
            await RegisterOnceAsync(iss, brand, locationId, installationId, label, ct).ConfigureAwait(false);
        }
    }

    private async Task RegisterOnceAsync(string iss, string brand, string locationId, string installationId,
                                         string label, CancellationToken ct)
    {
        // Each attempt fetches its own challenge because challenges are single-use; the retry
        // cannot reuse the first one.
        StationRegisterChallenge ch = await _cloud.ChallengeAsync("register", locationId, installationId, ct)
            .ConfigureAwait(false);
        // A non-empty brand from the challenge takes precedence over the caller's brand, and the
        // chosen value is used for both the binding and the proof.
        string brandv = ch.Brand.Length > 0 ? ch.Brand : brand;
        StationBinding bind = _station.Bind(iss, brandv, ch.OwnerId, locationId, installationId);
        string pop = StationCommands.CloudPop(_station.DeviceKey() ?? throw new PosStationException("key_lost"), ch.Challenge, ch.OwnerId, brandv, locationId, installationId,
            _nowSec());
        StationDocs reg = await _cloud.RegisterAsync(pop, label, ct).ConfigureAwait(false);
        _station.AcceptCertificate(reg.Certificate, reg.Trust, reg.Revocations);
        // A server time of zero or less counts as not reported, and the station clock is left as
        // it is.
        if (_cloud.ServerTimeSec > 0) _station.ResyncClock(_cloud.ServerTimeSec);
    }

    /// <summary>Prove one delegation signing key's possession under a fresh delegation
    /// challenge.</summary>
    public async Task RegisterDelegationAsync(string personKey, CancellationToken ct = default)
    {
        StationBinding b = _station.Binding ?? throw new PosStationException("not_provisioned");
        IStationKey dev = _station.DeviceKey() ?? throw new PosStationException("key_lost");
        // The delegation key is created on first use for this person, so a call for a new person
        // leaves a new key in the store even if the cloud call later fails.
        IStationKey dk = _station.Keyring.DelegationKeyOrCreate(personKey);
        StationRegisterChallenge ch = await _cloud.ChallengeAsync("delegation", b.LocationId, b.InstallationId, ct)
            .ConfigureAwait(false);
        // One timestamp is shared by both proofs so that they sign the same moment under the same
        // challenge.
        long now = _nowSec();
        string brand = ch.Brand.Length > 0 ? ch.Brand : b.Brand;
        string dpop = StationCommands.CloudPop(dk, ch.Challenge, ch.OwnerId, brand, b.LocationId, b.InstallationId, now);
        // The provisioning device also proves possession alongside the delegation key.
        string devicePop = StationCommands.CloudPop(dev, ch.Challenge, ch.OwnerId, brand, b.LocationId,
            b.InstallationId, now);
        await _cloud.DelegationAsync(dpop, devicePop, ct).ConfigureAwait(false);
    }

    /// <summary>Pull and install a fresh catalog bundle. Pages are fetched under the ticket's
    /// fetch token; a <c>410</c> mid-batch means the bundle was superseded, so the ticket and
    /// pages are discarded and enumeration restarts (bounded).</summary>
    public async Task<PosInstallResult> RefreshBundleAsync(CancellationToken ct = default)
    {
        StationBinding b = _station.Binding ?? throw new PosStationException("not_provisioned");
        IStationKey dev = _station.DeviceKey() ?? throw new PosStationException("key_lost");
        int attempt = 0;
        // At most three bundle tickets are tried; after three superseded batches the method
        // returns bundle_superseded and installs nothing.
        while (attempt < 3)
        {
            StationRegisterChallenge ch = await _cloud.ChallengeAsync("bundle", b.LocationId, b.InstallationId, ct)
                .ConfigureAwait(false);
            string brand = ch.Brand.Length > 0 ? ch.Brand : b.Brand;
            string pop = StationCommands.CloudPop(dev, ch.Challenge, ch.OwnerId, brand, b.LocationId,
                b.InstallationId, _nowSec());
            PosBundleTicket ticket = await _cloud.BundleAsync(pop, ct).ConfigureAwait(false);
            // The ticket's page count is only the starting capacity; the list is filled in page
            // order starting at index zero.
            List<byte[]> pages = new(ticket.Pages);
            try
            {
                for (int i = 0; i < ticket.Pages; i++)
                {
                    var f = await _cloud.PageAsync(ticket.FetchToken, i, ct).ConfigureAwait(false);
                    pages.Add(f);
                }
            }
            catch (StationCloudException x) when (x.Status == 410)
            {
                // Only a 410 restarts the loop with a new challenge and ticket; the pages already
                // collected are dropped with the old list, and any other error propagates.
                attempt++;
                continue;
            }
            // Server time is only observed here, unlike registration, which resyncs the clock.
            if (_cloud.ServerTimeSec > 0) _station.ObserveServerTime(_cloud.ServerTimeSec);
            return _station.InstallBundle(ticket.ManifestJson, pages);
        }
        return new PosInstallResult(false, "bundle_superseded");
    }
}
