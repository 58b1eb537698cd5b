using System;
using System.Text.Json.Nodes;
namespace Garvora.Business.Devices;

/// <summary>
/// Raw answer of the connect worker: HTTP status, JSON body and an optional retry delay.
/// </summary>
public sealed record ConnectReply(int Status, JsonObject Body, int? RetryAfter = null)
{
    /// <summary>
    /// Any 2xx status counts as success.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>`code` (poll body) or `error` (doorbell body), else http_N.</summary>
    public string ErrorCode() =>
        ConnectJson.S(Body, "code") ?? ConnectJson.S(Body, "error") ?? $"http_{Status}";
}

public sealed class ConnectApiException : Exception
{
    /// <summary>
    /// The code also becomes the exception message.
    /// </summary>
    public ConnectApiException(string code, int status, int? retryAfter = null, string? detail = null)
        : base(code)
    {
        Code = code;
        Status = status;
        RetryAfter = retryAfter;
        Detail = detail;
    }

    public string Code { get; }
    public int Status { get; }
    public int? RetryAfter { get; }
    public string? Detail { get; }
}
