/*
 * Finds this platform's release in the CDN manifest, offers it only when it has an installer for
 * this machine's arch and a strictly higher version, then downloads that installer into the folder
 * and starts it. CheckAsync puts the CdnAsset into UpdateFound as its payload, and InstallAsync
 * expects that same payload back. A supplied launch function replaces the default process start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Garvora.Core.Update;

/// <summary>
/// The self-update channel of an unpackaged install: the brand's CDN manifest
/// (<see cref="CdnReleases"/>) for this platform and arch, the installer downloaded and verified by
/// <see cref="UpdateDownload"/> into <paramref name="folder"/>, then started; the app then closes.
/// </summary>
public sealed class CdnUpdateChannel(HttpClient http, Func<string> cdnBase, string app, string folder,
    Func<string, bool>? launch = null) : IUpdateChannel
{
	/// <summary>
	/// Decided once per process; any OS other than Windows is treated as Linux.
	/// </summary>
	private static readonly CdnPlatform Platform = OperatingSystem.IsWindows() ? CdnPlatform.Windows : CdnPlatform.Linux;

	public string Tag => "cdn";
	public bool Checks => true;

	public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct)
	{
		var release = await CdnReleases.FetchAsync(http, cdnBase(), Platform, app, ct).ConfigureAwait(false);
		// A missing manifest, an arch with no token, or a release without an installer for that
		// token all report Unavailable.
		if (release is null || CdnReleases.Arch(Platform, RuntimeInformation.OSArchitecture) is not { } arch
			|| !release.Assets.TryGetValue(arch, out var asset))
			return UpdateCheckResult.Unavailable;
		// IsNewer is false when either version fails to parse, so an unparsable manifest version
		// reads as UpToDate; "1.4" against "1.3.9" is Newer.
		return AppVersion.IsNewer(release.Version, currentVersion)
			? new UpdateCheckResult(UpdateCheckOutcome.Newer, new UpdateFound(release.Version, asset.Size, asset))
			: UpdateCheckResult.UpToDate;
	}

	public async Task<UpdateInstallResult> InstallAsync(UpdateFound found, IProgress<double> progress, CancellationToken ct)
	{
		// A payload that is not a CdnAsset is reported as a Network failure.
		if (found.Payload is not CdnAsset asset) return UpdateInstallResult.Fail(UpdateFailure.Network);
		// The file name comes from the URL path alone, so ".../x/setup.exe?sig=1" is saved as
		// "setup.exe".
		var target = Path.Combine(folder, Path.GetFileName(new Uri(asset.Url).AbsolutePath));
		// A good download leads to Closing only when the launcher returns true.
		return await UpdateDownload.FetchAsync(http, asset, target, progress, ct).ConfigureAwait(false) switch
		{
			UpdateDownloadResult.Ok => (launch ?? Start)(target)
				? new UpdateInstallResult(UpdateInstallOutcome.Closing)
				: UpdateInstallResult.Fail(UpdateFailure.Installer),
			UpdateDownloadResult.Checksum => UpdateInstallResult.Fail(UpdateFailure.Checksum),
			UpdateDownloadResult.Storage => UpdateInstallResult.Fail(UpdateFailure.Storage),
			_ => UpdateInstallResult.Fail(UpdateFailure.Network),
		};
	}

	private static bool Start(string installer)
	{
		// Shell execution opens the installer by its file association; a start error becomes
		// false, which is reported as an Installer failure.
		try { return Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true }) is not null; }
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
	}
}
