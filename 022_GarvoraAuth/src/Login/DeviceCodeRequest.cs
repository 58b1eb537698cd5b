using System.Collections.Generic;

namespace Garvora.Auth.Login
{
    /// <summary>
    /// Parameters for <see cref="LoginClient.StartDeviceCodeAsync"/> — the pairing
    /// session a brand's display device (TV / tablet / kiosk) opens and then polls.
    /// </summary>
    /// <param name="AppId">Brand app id the pairing belongs to.</param>
    /// <param name="As">
    /// Identity scopes the pairing requests: <c>"staff"</c>, <c>"customer"</c> (or both for
    /// a shared TV).
    /// </param>
    /// <param name="DeviceName">Friendly device name, sent as the <c>device_name</c> form field (e.g. 「技術部工作區後方電視」).</param>
    /// <param name="Platform">Lowercase device platform, sent as the <c>platform</c> form field.</param>
    /// <param name="InstallId">Install fingerprint, sent as the <c>install_id</c> form field.</param>
    /// <param name="AppVersion">Display-device app version, sent as the <c>app_version</c> form field.</param>
    /// <param name="Lang">UI language BCP-47 tag (e.g. <c>"zh-TW"</c>), sent as the <c>lang</c> form field.</param>
    public sealed record DeviceCodeRequest(
        string AppId,
        IReadOnlyList<string> As,
        string DeviceName,
        string Platform = "windows",
        string? InstallId = null,
        string? AppVersion = null,
        string? Lang = null);
}
