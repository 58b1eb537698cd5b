using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Mail.Api;

/// <summary>
/// Owns one mail HTTP request's wire details: the account-scoped JSON transport and the
/// direct-to-blob file transfer. Above it everything is typed; tests inject a stand-in.
/// </summary>
public interface IMailTransport {
    /// <summary>One account-scoped JSON request; the raw outcome comes back for classification.</summary>
    Task<MailHttpResponse> SendAsync(
        HttpMethod method, string path, string? json, CancellationToken ct = default);
}

/// <summary>The file half of a mail transport: direct-to-blob bytes past the gateway.</summary>
public interface IMailBlobTransport {
    /// <summary>
    /// Upload one file's bytes to <paramref name="url"/>. Progress counts bytes sent.
    /// </summary>
    Task PutAsync(
        string url,
        Stream content,
        string? contentType,
        long length,
        IProgress<long>? progress,
        CancellationToken ct = default);

    /// <summary>
    /// Download bytes from <paramref name="url"/> into <paramref name="destination"/>;
    /// returns the number of bytes transferred. Progress counts bytes received.
    /// </summary>
    Task<long> GetAsync(
        string url,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken ct = default);
}
