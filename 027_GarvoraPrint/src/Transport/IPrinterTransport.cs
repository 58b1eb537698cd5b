/*
 * Defines one async call that sends raw bytes and returns a SendResult.
 */
namespace Garvora.Print.Transport;

/// Transport contract.
public interface IPrinterTransport
{
    Task<SendResult> SendAsync(byte[] bytes, CancellationToken ct = default);
}
