using System.Security.Cryptography;

namespace Garvora.Core.Telemetry;

/// <summary>指紋的輸入欄位。</summary>
public sealed record FingerprintInput
{
    /// <summary>
    /// Required, like Kind, so an initializer without both does not compile.
    /// </summary>
    public required string App { get; init; }        // "garvora"，用來隔離不同專案
    public required string Kind { get; init; }        // vue | react | unhandled-rejection | http | window

    public string? ErrorName { get; init; }          // TypeError — 而不是「Cannot read properties of null (reading 'id')」
    public string? Message { get; init; }            // throw 出來的訊息原文，不是框架包裝過的版本
    public string? Stack { get; init; }              // 完整 frame text（含 line:col）
    public string? ComponentStack { get; init; }     // 框架的 component tree；React 比 Vue 有料得多

    // ── kind = http ─────────────────────────────────────────────
    public string? Method { get; init; }             // GET / POST …（分類用）
    public string? Url { get; init; }                // 有 query string；指紋裡要把 /123 → /:id
    /// <summary>
    /// Nullable so non-http kinds can omit it; a status of 0 still means a network error or
    /// interrupted request, not a missing value.
    /// </summary>
    public int? Status { get; init; }                // 500 和 415 指紋一定不同
    public string? Code { get; init; }               // 我們自己的收斂 code（Validation / Stale / Unread …）

    public string? PageUrl { get; init; }
    public string? BugId { get; init; }
}
