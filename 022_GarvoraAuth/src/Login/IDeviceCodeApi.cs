/*
 * Declares device-code calls, starting a pairing for a brand and exchanging it for a poll, and
 * code login with a PIN.
 */
using Garvora.Core.Config;

namespace Garvora.Auth.Login;

public interface IDeviceCodeApi
{
    Task<DeviceCodeStartResult?> StartAsync(BrandInfo brand, DeviceCodeRequest request, CancellationToken ct = default);
    Task<DeviceCodePoll?> ExchangeAsync(DeviceCodePairing pairing, CancellationToken ct = default);
}

public interface ICodeLoginApi { Task<QrLoginResult> LoginWithCodeAsync(string code, string pin, CancellationToken ct = default); }
