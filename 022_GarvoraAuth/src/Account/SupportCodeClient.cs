using System.Text.Json;
using System.Text.RegularExpressions;
using Garvora.Auth.Net;

namespace Garvora.Auth.Account;

/// <summary>The cached + fetched support code.</summary>
/// <remarks>
/// The whole work is <see cref="Timeout"/> (8s) hard-capped and swallows every failure
/// to return null.
/// </remarks>
public sealed partial class SupportCodeClient(
    AuthHttp http,
    string cacheFile,
    System.Func<CancellationToken, Task<string?>> apiBase,
    System.Func<CancellationToken, Task<string?>> token,
    System.Func<CancellationToken, Task<string?>>? origin = null,
    System.Func<string?>? account = null,
    System.Func<long>? wallNow = null)
{
    /// <summary>Total budget for one support-code fetch.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// 86,400,000 ms is 24 hours.
    /// </summary>
    public const long TtlMs = 86_400_000;
    public const string Path = "/admin/account/support-code";

    // One alphabet (Crockford base32) for every part of the wire grammar.
    private const string Alphabet = "[0-9A-HJKMNP-TV-Z]";
    /// <summary>
    /// Example that matches: 7K2M-Q9XR.LA1B2C.U4F7, which has a group part, one L segment and a
    /// user tag.
    /// </summary>
    private static readonly Regex SupportCodeRe = new($"^{Alphabet}{{4}}-{Alphabet}{{4}}(\\.[LS]{Alphabet}{{5}}){{0,2}}(\\.U{Alphabet}{{3}})?\\z", RegexOptions.CultureInvariant);
    private static readonly Regex CodeRe = new($"^{Alphabet}{{8}}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex UserTagRe = new($"^U{Alphabet}{{3}}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Defaults to the Unix wall clock in milliseconds. Callers can pass wallNow to fix the time.
    /// </summary>
    private readonly Func<long> _now = wallNow ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    private readonly object _lock = new();
    /// <summary>
    /// Read and written only under _lock.
    /// </summary>
    private (string Sc, long At, string? Acct)? _mem = ReadFile(cacheFile);

    public async Task<string?> LoadAsync(CancellationToken ct = default)
    {
        (string Sc, string? Acct)? cached;
        // Cancellation of the caller's token propagates. Cancellation from the internal Timeout
        // and any other failure, except OutOfMemoryException, becomes null.
        try
        {
            lock (_lock)
            {
                // The entry is copied only while it is still fresh.
                cached = _mem is { } m && Fresh(m.At, _now()) ? (m.Sc, m.Acct) : null;
                if (_mem.HasValue && !Fresh(_mem.Value.At, _now())) ZeroStamp();
            }

            var acct = AcctAndRehomeLocked();
            // A cached code with no recorded account serves any account. Otherwise the recorded
            // account must equal the current one.
            if (cached is { } c && (c.Acct is null || c.Acct == acct)) return c.Sc;
            if (await apiBase(ct).ConfigureAwait(false) is not { } base_
                || await token(ct).ConfigureAwait(false) is not { } bearer)
            {
                return null;
            }

            var originValue = origin is null ? null : await origin(ct).ConfigureAwait(false);
            // A GET with an empty body. Origin is sent only when the supplier yields a value, and
            // its trailing slash is removed.
            if (await http.SendAsync(global::System.Net.Http.HttpMethod.Get, base_.TrimEnd('/') + Path, System.Array.Empty<byte>(), null, bearer, originValue is { } o ? new Dictionary<string, string> { ["Origin"] = o.TrimEnd('/') } : null, ct, Timeout).ConfigureAwait(false) is not { IsSuccess: true } reply
                || Parse(reply.Text) is not { } fetched)
            {
                return null;
            }

            // _mem and SaveLocked are both updated inside one lock.
            lock (_lock) { _mem = (fetched, _now(), AcctAndRehomeLocked()); SaveLocked(fetched, _now(), AcctAndRehomeLocked()); }
            return fetched;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException) { return null; }
    }


    /// <remarks>
    /// Reads <c>code</c>, <c>display</c> and <c>userTag</c> from the JSON body and hands them to
    /// <see cref="Format"/>. Null when the body is not a JSON object or nothing valid survives.
    /// </remarks>
    public static string? Parse(string body)
    {
        try
        {
            // A non-object body, such as an array, a string or a literal null, gives null.
            // Malformed JSON throws JsonException, which is caught below.
            if ((System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject) is not { } o) return null;
            string? Str(string k) =>
                o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
            return Format(Str("code"), Str("display"), Str("userTag"));
        }
        catch (JsonException) { return null; }
    }

    /// <remarks>
    /// The group part comes from <c>display</c> when it is already shaped <c>XXXX-XXXX</c>,
    /// else from a bare 8-char <c>code</c> regrouped. A matching <c>userTag</c> is appended; an
    /// unmatched one is dropped. The result is checked against the full grammar before it is returned.
    /// </remarks>
    public static string? Format(string? code, string? display, string? userTag)
    {
        // The group part is `XXXX-XXXX`, then up to two `.L`/`.S` segments and an
        // optional `.U...` user tag.
        string? group = null;
        var raw = display?.ToUpperInvariant();
        // display wins over code. Its characters are only checked by the full-grammar match at the
        // end.
        if (raw is { Length: 9 } && raw[4] == '-') group = raw;                  // own display grouping
        else if (code?.ToUpperInvariant().Replace("-", "", StringComparison.Ordinal) is { } flat && CodeRe.IsMatch(flat)) group = flat[..4] + "-" + flat[4..]; // raw 8-char code
        if (group is null) return null;                                          // no usable group part
        // userTag is matched as sent, without uppercasing, so a lowercase tag is dropped and the
        // code survives.
        var combined = userTag is not null && UserTagRe.IsMatch(userTag) ? group + "." + userTag : group;
        return SupportCodeRe.IsMatch(combined) ? combined : null;
    }

    /// <summary>The short form of a support code: the part before the first segment, else the
    /// whole code.</summary>
    public static string ShortCode(string sc)
    {
        // Example: "7K2M-Q9XR.U4F7" gives "7K2M-Q9XR".
        var i = sc.IndexOf('.');
        return i >= 0 ? sc[..i] : sc;
    }

    // ---- cache ----------------------------------------------------------------------

    private static bool Fresh(long at, long now) =>
        (now - at) >= 0 && (now - at) < TtlMs;

    /// <summary>The current account, or null when no supplier is set or it throws.</summary>
    private string? SafeAccount()
    {
        // A throwing supplier is treated as no account.
        try { return account?.Invoke(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }
}
