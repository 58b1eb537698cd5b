using System.Text.Json.Nodes;

namespace Garvora.Core.Telemetry;

/// <summary>藏在 localStorage 的匿名跨 session 序號。</summary>
public sealed record TelemetrySession(string Id, int Seq);

/// <summary>一次上報會附帶的背景 context。</summary>
public sealed record TelemetryRuntime
{
    /// <summary>
    /// Required, so an object initializer that leaves Ua out does not compile.
    /// </summary>
    public required string Ua { get; init; }
    public string? Lang { get; init; }
    public string? Tz { get; init; }
    public bool? Online { get; init; }
    /// <summary>
    /// Defaults to "windows" whenever an initializer leaves Platform unset; other platforms must
    /// set it explicitly.
    /// </summary>
    public string Platform { get; init; } = "windows";
    public string? AppVersion { get; init; }
    public string? Os { get; init; }
}

/// <summary>breadcrumb 一筆。Type ∈ route | http | error | action。</summary>
public sealed record TelemetryCrumb(
    long T, string Type, string? Msg, JsonObject? Data = null);

/// <summary>
/// kind=http 的結構化欄位。
/// Status 必填：0 表示 network error / 被打斷。
/// </summary>
public sealed record TelemetryHttp(
    string Method,
    string Url,
    int Status,
    long Ms,
    string? ReqId   = null,
    string? Code    = null,   // 我們自己的收斂 code（Validation / Stale / Unread…）——不是 HTTP status
    string? Message = null);
