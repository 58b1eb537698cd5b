/*
 * Builds HTTP transports for talking to LAN devices: BaseUrl picks the scheme, Handler configures
 * a SocketsHttpHandler, and Client wraps that handler in an HttpClient. A non-null fingerprint
 * turns on https and installs LanTls.PinnedValidator as the certificate check.
 */
using System;
using System.Net.Http;
using System.Net.Security;

namespace Garvora.Device.Bridge;

/// <summary>
/// Builds LAN HTTP transports. When a pinned fingerprint is given, wraps it in a
/// certificate-pinning SocketsHttpHandler.
///
/// Pooled connections are retired via <see cref="SocketsHttpHandler.PooledConnectionLifetime"/>.
/// </summary>
public static class LanHttp
{
    public static string BaseUrl(string host, int port, string? fingerprint)
        => (fingerprint is null ? "http" : "https") + $"://{host}:{port}";

    public static SocketsHttpHandler Handler(
        string? fingerprint,
        TimeSpan? connectTimeout = null,
        LanCertWatch? watch = null)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout ?? TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            UseProxy = false,
            AllowAutoRedirect = false,
        };
        if (fingerprint is not null)
        {
            handler.SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = LanTls.PinnedValidator(fingerprint, watch),
            };
        }
        return handler;
    }

    public static HttpClient Client(
        string? fingerprint,
        TimeSpan? callTimeout = null,
        TimeSpan? connectTimeout = null,
        LanCertWatch? watch = null)
    {
        // The client owns and disposes the handler, and its eight-second default covers the whole
        // call, separately from the connect timeout.
        var http = new HttpClient(Handler(fingerprint, connectTimeout, watch), disposeHandler: true)
        {
            Timeout = callTimeout ?? TimeSpan.FromSeconds(8),
        };
        return http;
    }
}
