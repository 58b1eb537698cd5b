namespace Garvora.Pos.Bridge;

/// <summary>Where an install attempt is; <see cref="BridgeInstallState.Busy"/> spans Downloading..Pairing.</summary>
public enum BridgeInstallStep { Idle, Downloading, StartingBridge, WaitingForBridge, Pairing, Linked, NotLinked, Failed }

/// <summary>Why an install attempt failed.</summary>
public enum BridgeInstallFailure { None, Network, Verify, Installer, NoStart, Pair }

/// <summary>What running the downloaded installer came to; External is an install already
/// under way elsewhere (someone else installs first).</summary>
public enum BridgeInstallerResult { Success, External, NetworkFailed, VerifyFailed, InstallerFailed }

/// <summary>The installer blob's check against the release manifest.</summary>
public enum BridgeVerify { Ok, Empty, Mismatch }

/// <summary>What asked whether a bridge is needed.</summary>
public enum BridgeNeedTrigger { Settings, Fiscal, Print }

/// <summary>The setup card to offer, or None for "stay quiet".</summary>
public enum BridgeOfferReason { None, Explicit, Fiscal, Print, ThisPcRegistered, FiscalCountry }

/// <summary>The installation word a roster device renders.</summary>
public enum BridgeDeviceRole
{
    Printer, ReceiptPrinter, KitchenPrinter, LabelPrinter, Drawer, Scanner, Scale, Display, Fiscal,
    Terminal, Egais, Pour, Other,
}

/// <summary>A roster device's display health.</summary>
public enum BridgeDeviceHealth { Ready, Warning, Error, Offline, Unknown }

/// <summary>Which bridge the till talks to: this PC's, a LAN-paired one, or none.</summary>
public enum BridgeRoute { None, Local, Lan }

/// <summary>The bridge screen's view of this PC's own bridge.</summary>
public enum BridgeScreenLocal { Probing, Connected, Missing }

/// <summary>The note the bridge screen adds about a LAN pairing.</summary>
public enum BridgeScreenLanNote { None, PairIsBackup, NoBridgeAnywhere }

/// <summary>
/// What the install flow needs from the shell: probing this PC's bridge, downloading and running
/// the installer, the bridge's links, minting a pairing code in the cloud and redeeming it on the
/// bridge. The shell implements it.
/// </summary>
public interface IBridgeInstallPorts
{
    /// <summary>The local bridge's port, or null when none answers.</summary>
    Task<int?> ProbeAsync(CancellationToken ct);

    Task<BridgeInstallerResult> InstallAsync(Action<BridgeInstallState> report, CancellationToken ct);

    Task DelayAsync(TimeSpan delay, CancellationToken ct);

    /// <summary>The bridge's links reply (JSON), or null.</summary>
    Task<string?> LinksAsync(int port, CancellationToken ct);

    Task<(PairCodeResult Result, string? Code)> MintCodeAsync(string locationId, string deviceName, CancellationToken ct);

    /// <summary>The bridge's HTTP status and body for redeeming <paramref name="code"/>.</summary>
    Task<(int Status, string? Body)> RedeemAsync(int port, string code, string deviceName, CancellationToken ct);
}
