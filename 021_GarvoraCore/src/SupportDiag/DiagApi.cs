/*
 * Records and an exception for a support-diagnostics HTTP exchange: pending requests, replies
 * carrying upload ticket and base details, device and auth descriptors. Failures carry a code,
 * HTTP status and optional retry delay.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Core.SupportDiag;

public sealed record DiagPending(
    string Id,
    string OperatorName,
    string Note,
    IReadOnlyList<string> Parts,
    string LocationId,
    string CreatedAt,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Computed from Parts through DiagContract on every read, so it is never stored separately.
    /// </summary>
    public bool WantsBridge => DiagContract.WantsBridge(Parts);
}

public sealed record DiagAnswerReply(
    string State,
    string? UploadTicket,
    string UploadBase,
    string UploadExpiresAt);

public sealed record DiagSelfReply(
    string Id,
    string Ref,
    string UploadTicket,
    string UploadBase,
    string UploadExpiresAt);

public sealed record DiagDevice(string Kind, string? Name = null);

public sealed class DiagHttpException : Exception
{
    public string Code { get; }
    public int Status { get; }
    public int? RetryAfterSec { get; }

    /// <summary>
    /// The message joins status and code, e.g. code "busy" with status 429 gives "diag 429 busy".
    /// </summary>
    public DiagHttpException(string code, int status, int? retryAfterSec = null)
        : base($"diag {status} {code}")
    { Code = code; Status = status; RetryAfterSec = retryAfterSec; }
}

public sealed record DiagAuth(string ApiBase, string? Token, string? Origin = null);
