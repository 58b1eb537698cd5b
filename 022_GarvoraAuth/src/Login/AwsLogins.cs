/*
 * Port that starts a device-code sign-in for a brand, then exchanges the pairing for a poll
 * result.
 */
using Garvora.Core;
using Garvora.Core.Config;

namespace Garvora.Auth.Login;

public interface IDeviceCodeApi
{
    Task<DeviceCodeStartResult> StartAsync(BrandInfo brand, DeviceCodeRequest request, CancellationToken ct = default);
    Task<DeviceCodePoll> ExchangeAsync(DeviceCodePairing pairing, CancellationToken ct = default);
}
