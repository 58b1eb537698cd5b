/*
 * Runs one install-and-pair pass for a bridge through the IBridgeInstallPorts calls. RunAsync
 * first probes for a running bridge. If nothing answers, it installs one, then polls with
 * WaitAsync until a port answers or the wait runs out. Once it has a port, PairAsync lists the
 * bridge's links and, if this location is not among them, mints a pairing code and redeems it on
 * the bridge. Every exit passes its final state to report before returning it, so the caller's
 * last report matches the returned state.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Bridge;

/// <summary>
/// Where an install attempt stands, as reported to the caller.
/// </summary>
public sealed record BridgeInstallState(
    BridgeInstallStep Step,
    int? Percent = null,
    BridgeInstallFailure Failure = BridgeInstallFailure.None,
    string? LocationName = null)
{
    /// <summary>Whether a step is still running.</summary>
    public bool Busy => Step is >= BridgeInstallStep.Downloading and <= BridgeInstallStep.Pairing;

    /// <summary>
    /// A shared idle state with no percent, failure or location name.
    /// </summary>
    public static readonly BridgeInstallState Idle = new(BridgeInstallStep.Idle);
}

/// <summary>
/// One pass over "is there a bridge, and is this till on it" — install it when none is
/// reachable, wait for it to start, then pair this location.
/// </summary>
public sealed class BridgeInstallFlow(IBridgeInstallPorts ports)
{
    /// <summary>
    /// WaitAsync turns these limits into a probe count: 60 s / 2 s gives 30 probes, and 15 min / 2
    /// s gives 450. Each probe's own time adds to the gaps, so the real wait can run longer than
    /// the limit.
    /// </summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(60);   // a just-started bridge needs a moment
    public static readonly TimeSpan ExternalWait = TimeSpan.FromMinutes(15); // someone else installs first
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);

    /// <param name="locationId">The workstation's own running location — what this till imports.</param>
    /// <param name="locationName">Where this workstation sells, reported once linked.</param>
    public async Task<BridgeInstallState> RunAsync(
        string locationId, string? locationName, string? deviceName,
        Action<BridgeInstallState> report, CancellationToken ct)
    {
        // If a bridge already answers, installing is skipped and the flow goes straight to
        // pairing.
        var port = await ports.ProbeAsync(ct).ConfigureAwait(false);
        if (port is null)
        {
            report.Invoke(new(BridgeInstallStep.Downloading));
            var installed = await ports.InstallAsync(report, ct).ConfigureAwait(false);
            switch (installed)
            {
                case BridgeInstallerResult.NetworkFailed:
                    return Fail(report, BridgeInstallFailure.Network);
                case BridgeInstallerResult.VerifyFailed:
                    return Fail(report, BridgeInstallFailure.Verify);
                case BridgeInstallerResult.InstallerFailed:
                    return Fail(report, BridgeInstallFailure.Installer);
                // Any install result other than the three failures lands here. Only External waits
                // the longer ExternalWait, for a bridge that another party is installing.
                default:
                {
                    var external = installed is BridgeInstallerResult.External;
                    report.Invoke(new(external
                        ? BridgeInstallStep.WaitingForBridge
                        : BridgeInstallStep.StartingBridge));
                    port = await WaitAsync(external ? ExternalWait : StartWait, ct).ConfigureAwait(false);
                    if (port is null) return Fail(report, BridgeInstallFailure.NoStart);
                    break;
                }
            }
        }

        return await PairAsync(port.Value, locationId, locationName, deviceName, report, ct)
            .ConfigureAwait(false);
    }

    private async Task<int?> WaitAsync(TimeSpan limit, CancellationToken ct)
    {
        // Math.Max keeps at least one probe even when the limit is shorter than Poll.
        var tries = Math.Max(1, (int)(limit.TotalMilliseconds / Poll.TotalMilliseconds));
        for (var i = 0; i < tries; i++)
        {
            if (await ports.ProbeAsync(ct).ConfigureAwait(false) is { } p) return p;
            await ports.DelayAsync(Poll, ct).ConfigureAwait(false);
        }
        return null;
    }

    private async Task<BridgeInstallState> PairAsync(
        int port, string locationId, string? locationName, string? deviceName,
        Action<BridgeInstallState> report, CancellationToken ct)
    {
        // With no location id there is nothing to pair, so it reports Linked without contacting
        // the bridge.
        if (string.IsNullOrEmpty(locationId)) return Done(report, locationName);

        PosWriteGate.Current.Ensure(PosWritePoint.Pairing);
        report.Invoke(new(BridgeInstallStep.Pairing));
        var links = await ports.LinksAsync(port, ct).ConfigureAwait(false);
        // If this location is already linked, the pass ends here, before any code is minted.
        if (BridgeSetup.LinkedTo(links, locationId)) return Done(report, locationName);

        var (mint, code) = await ports.MintCodeAsync(locationId, deviceName!, ct).ConfigureAwait(false);
        switch (mint)
        {
            // Forbidden ends in NotLinked rather than Failed. The state carries no failure reason,
            // but it does keep the location name.
            case PairCodeResult.Forbidden:
            {
                var state = new BridgeInstallState(BridgeInstallStep.NotLinked, LocationName: locationName);
                report.Invoke(state);
                return state;
            }
            case PairCodeResult.Offline:
                return Fail(report, BridgeInstallFailure.Network);
            case PairCodeResult.Failed:
                return Fail(report, BridgeInstallFailure.Pair);
        }

        // Reached only when the mint result is none of the three cases above.
        var (status, error) = await ports.RedeemAsync(port, code!, deviceName!, ct).ConfigureAwait(false);
        // Any redeem outcome other than Linked or Offline counts as a pairing failure.
        return BridgeSetup.ClassifyRedeem(status, error) switch
        {
            BridgeSetup.RedeemResult.Linked => Done(report, locationName),
            BridgeSetup.RedeemResult.Offline => Fail(report, BridgeInstallFailure.Network),
            _ => Fail(report, BridgeInstallFailure.Pair),
        };
    }

    private static BridgeInstallState Done(Action<BridgeInstallState> report, string? name)
    {
        var state = new BridgeInstallState(BridgeInstallStep.Linked, LocationName: name);
        report.Invoke(state);
        return state;
    }

    private static BridgeInstallState Fail(Action<BridgeInstallState> report, BridgeInstallFailure f)
    {
        var state = new BridgeInstallState(BridgeInstallStep.Failed, Failure: f);
        report.Invoke(state);
        return state;
    }

    /// <summary>
    /// A status of 401 or 403 gives Forbidden and 0 gives Offline. Any other status, such as 500,
    /// gives Failed.
    /// </summary>
    public static PairCodeResult ClassifyMintError(int status) => status switch
    {
        401 or 403 => PairCodeResult.Forbidden,
        0 => PairCodeResult.Offline,
        _ => PairCodeResult.Failed,
    };

    /// <summary>
    /// The mint request body holds the location id under locationId and the device name under name.
    /// </summary>
    public static JsonObject MintBody(string locationId, string deviceName) => new()
    {
        ["locationId"] = locationId,
        ["name"] = deviceName,
    };
}

/// <summary>
/// One running bridge known to this device's account.
/// </summary>
public sealed record BridgeAccountEntry(
    string BridgeId,
    bool Online,
    string? HomeLocationId,
    IReadOnlyList<string> ServedLocationIds,
    string? HostName,
    IReadOnlyList<string> DeviceKinds)
{
    /// <summary>Whether it serves this location, as its home or as one of those it serves.</summary>
    public bool Serves(string? locationId)
        => !string.IsNullOrEmpty(locationId)
           && (string.Equals(HomeLocationId, locationId, StringComparison.Ordinal)
               || ServedLocationIds.Contains(locationId, StringComparer.Ordinal));
}
