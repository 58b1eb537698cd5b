/*
 * Builds requests for the account bootstrap endpoints and turns their replies into typed results.
 * OptionsAsync builds a query string from the query and turns any failure into null. StartAsync
 * and StateAsync both go through CallAsync, which requires an ID token and maps network errors,
 * and cancellations the caller did not request, to a network failure. The base URL comes from the
 * override when one is given, otherwise from the brand, and every request carries the brand
 * header.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Config;

namespace Garvora.Auth.Account;

/// <summary>Client for the account bootstrap endpoints.</summary>
public sealed class AccountBootstrapClient : IAccountBootstrapApi {
    private readonly AuthHttp _http;
    /// <summary>
    /// When non-null, this replaces every brand's ApiBase for all calls made by this client.
    /// </summary>
    private readonly string? _apiBaseOverride;

    /// <summary>Initializes a bootstrap client using the shared lifecycle HTTP command adapter.</summary>
    public AccountBootstrapClient(AuthHttp http, string? apiBaseOverride = null) {
        _http = http;
        _apiBaseOverride = apiBaseOverride;
    }

    /// <inheritdoc />
    public async Task<BootstrapOptions?> OptionsAsync(BrandInfo target, BootstrapOptionsQuery query, CancellationToken ct = default) {
        var path = new StringBuilder(Root(target)).Append("/account/bootstrap-options?app=")
            .Append(Uri.EscapeDataString(query.App))
            .Append("&channel=")
            .Append(Uri.EscapeDataString(query.Channel));
        var country = query.Country;
        // Country is sent only when it is exactly two ASCII letters, uppercased: "de" becomes
        // "DE", while "deu" or "d1" is dropped. It needs no escaping because only letters can
        // pass.
        if (country is { Length: 2 } && country.All(char.IsAsciiLetter))
            path.Append("&country=").Append(country.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(query.Locale))
            path.Append("&locale=").Append(Uri.EscapeDataString(query.Locale.Trim()));
        if (!string.IsNullOrWhiteSpace(query.AppVersion))
            // The version is sent trimmed and cut to at most 32 characters.
            path.Append("&appVersion=").Append(Uri.EscapeDataString(query.AppVersion.Trim()[..Math.Min(32, query.AppVersion.Trim().Length)]));
        // The catch filter lets cancellation through only when the caller's token was cancelled,
        // so other cancellations, such as timeouts, also give null.
        try {
            var reply = await _http.SendAsync(HttpMethod.Get, path.ToString(), null, null, null, Brand(target), ct).ConfigureAwait(false);
            // A non-success status gives null, the same as a thrown error.
            return reply.IsSuccess ? AccountLifecycleParse.Options(reply.Text) : null;
        } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
            // The options are optional; a failing endpoint yields no options instead of an error.
            return null;
        }
    }

    /// <inheritdoc />
    public Task<BootstrapReply> StartAsync(BrandInfo brand, string idToken, BootstrapInput input, string idempotencyKey, CancellationToken ct = default) {
        var headers = Brand(brand);
        // Brand builds a fresh dictionary on each call, so this header never leaks into other
        // requests.
        headers["Idempotency-Key"] = idempotencyKey;
        return CallAsync(HttpMethod.Post, brand, idToken, Encoding.UTF8.GetBytes(input.ToJson().ToJsonString()), headers, ct);
    }

    /// <inheritdoc />
    public Task<BootstrapReply> StateAsync(BrandInfo brand, string idToken, CancellationToken ct = default)
        => CallAsync(HttpMethod.Get, brand, idToken, null, Brand(brand), ct);

    private async Task<BootstrapReply> CallAsync(HttpMethod method, BrandInfo brand, string idToken, byte[]? body, Dictionary<string, string> headers, CancellationToken ct) {
        // An ID token is mandatory for bootstrap; without one the call fails as auth_required.
        if (string.IsNullOrWhiteSpace(idToken))
            return new BootstrapReply.Failed(new AccountApiFailure(401, "auth_required", false, null));
        try {
            // A content type is set only when there is a body, so the state GET sends none.
            var reply = await _http.SendAsync(method,
                    Root(brand) + "/account/bootstrap", body, body is null ? null : "application/json", idToken, headers, ct)
                .ConfigureAwait(false);
            // Status, text and Retry-After all go to the parser, which decides success or failure,
            // so non-2xx replies are not exceptions here.
            return AccountLifecycleParse.Bootstrap(reply.Status, reply.Text, AccountLifecycleParse.RetryAfter(reply));
        } catch (Exception ex) when (AuthHttp.IsNetwork(ex) || ex is OperationCanceledException &&
            !ct.IsCancellationRequested) {
            return new BootstrapReply.Failed(AccountApiFailure.Network());
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed so that appending "/account/..." never produces a double slash.
    /// </summary>
    private string Root(BrandInfo b) => (_apiBaseOverride ?? b.ApiBase).TrimEnd('/');

    /// <summary>
    /// The case-insensitive comparer makes a later header that differs only in case overwrite the
    /// existing entry instead of duplicating it.
    /// </summary>
    private static Dictionary<string, string> Brand(BrandInfo b)
        => new(StringComparer.OrdinalIgnoreCase) { ["X-Garvora-Brand"] = b.Domain };
}
