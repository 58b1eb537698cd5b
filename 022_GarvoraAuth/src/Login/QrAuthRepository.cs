/*
 * Redeems a short admin login code for a session. CodeExtract pulls a code and an optional host
 * out of pasted text, which may be a bare code or a full admin URL. QrAuthRepository posts the
 * uppercased code, plus a PIN if one is given, to each configured endpoint in turn. It turns error
 * statuses into QrLoginResult variants, builds a QrSession from the authResult tokens and hands it
 * to the adopt callback before reporting success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Net;

namespace Garvora.Auth.Login;

// MARK: - Code extraction

/// <summary>Result of extracting a login code from either a bare code or an admin URL.</summary>
public sealed record ExtractedLogin(string Code, string? Host);

/// <summary>Pulls the login code out of a raw string so the user can paste a full admin URL.</summary>
public static partial class CodeExtract
{
    [GeneratedRegex("[?&]code=([A-Za-z0-9]+)")]
    private static partial Regex QueryCode();

    [GeneratedRegex("^(?:[a-z]+://)?([a-z0-9][a-z0-9.-]*\\.[a-z]{2,})(?::[0-9]+)?(?=[/?#]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex Host();

    /// <summary>
    /// Only the first path segment counts, and only when it is purely alphanumeric:
    /// "shop.io/ab12?x=1" gives "AB12", while "shop.io/a-b" does not match.
    /// </summary>
    [GeneratedRegex("^(?:[a-z]+://)?[a-z0-9][a-z0-9.-]*\\.[a-z]{2,}(?::[0-9]+)?/([A-Za-z0-9]+)(?:[/?#]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex PathCode();

    public static ExtractedLogin Extract(string raw)
    {
        var text = raw.Trim();
        var hm = Host().Match(text);
        var host = hm.Success ? hm.Groups[1].Value.ToLowerInvariant() : (string?)null;

        // A code=… query parameter takes precedence over a path code. When neither matches, the
        // whole trimmed text becomes the code even if it is not code-shaped.
        var q = QueryCode().Match(text);
        if (q.Success) return new ExtractedLogin(q.Groups[1].Value.ToUpperInvariant(), host);

        var p = PathCode().Match(text);
        if (p.Success) return new ExtractedLogin(p.Groups[1].Value.ToUpperInvariant(), host);

        return new ExtractedLogin(text.ToUpperInvariant(), host);
    }

    /// <summary>Just the extracted code.</summary>
    public static string Code(string raw) => Extract(raw).Code;
}

// MARK: - Repository

/// <summary>Login with a short login code.</summary>
public interface ICodeLoginApi
{
    Task<QrLoginResult> LoginWithCodeAsync(string code, string? pin = null, CancellationToken ct = default);
}

/// <summary>POST the code to the login-code endpoint, parse authResult, adopt the session.</summary>
public sealed class QrAuthRepository : ICodeLoginApi
{
    private readonly Func<QrSession, CancellationToken, Task<bool>> _adopt;
    private readonly BrandInfo? _brand;
    private readonly AuthHttp _http;
    private readonly IReadOnlyList<string> _endpoints;

    /// <summary>
    /// Adopting through this constructor saves the session under the brand's circuit and domain and
    /// always returns true. So the "wrong_pool" error can only come from a caller-supplied adopt
    /// delegate.
    /// </summary>
    public QrAuthRepository(SessionManager sessions, AuthHttp http, BrandInfo? brand = null,
        IReadOnlyList<string>? endpoints = null)
        : this(http, async (session, ct) =>
        {
            await sessions.SaveQrSessionAsync(session, brand?.Circuit, brand?.Domain, ct).ConfigureAwait(false);
            return true;
        }, brand, endpoints)
    { }

    public QrAuthRepository(AuthHttp http, Func<QrSession, CancellationToken, Task<bool>> adopt,
        BrandInfo? brand = null, IReadOnlyList<string>? endpoints = null)
    {
        _adopt = adopt;
        _http = http;
        _brand = brand;
        // An explicit endpoint list wins. With no brand, the configured URL is tried first and
        // then the fixed fallback. Yc-circuit brands use only their own URL, and other brands try
        // their URL and then the fallback.
        _endpoints = endpoints ?? (brand is null
            ? new[]
            {
                AuthConfig.LoginCodeUrl,
                "https://api.login.example/production/auth/login-code",
            }
            : brand.Circuit == BrandCircuit.Yc
                ? new[] { brand.LoginCodeUrl }
                : new[]
                {
                    brand.LoginCodeUrl,
                    "https://api.login.example/production/auth/login-code",
                });
    }

    public async Task<QrLoginResult> LoginWithCodeAsync(string code, string? pin = null, CancellationToken ct = default)
    {
        var payload = new JsonObject { ["code"] = code.ToUpperInvariant() };
        // The PIN field is sent only when the PIN is non-blank, which is what lets a 401
        // distinguish a missing PIN from a wrong one.
        if (!string.IsNullOrWhiteSpace(pin)) payload["pin"] = pin;

        AuthReply? reply = null;
        Exception? network = null;
        for (var i = 0; i < _endpoints.Count; i++)
        {
            var last = i == _endpoints.Count - 1;
            AuthReply r;
            try
            {
                r = await _http.SendAsync(HttpMethod.Post, _endpoints[i],
                    Encoding.UTF8.GetBytes(payload.ToJsonString()),
                    "application/json", accessToken: null, ClientIdentity.Headers(), ct,
                    TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            }
            catch (Exception ex) when (AuthHttp.IsNetwork(ex))
            {
                network = ex;
                continue;
            }
            // A 404 from any endpoint but the last falls through to the next one, while any other
            // status stops the loop. If a 404 is followed by a network fault on the last endpoint,
            // reply stays null and the fault is thrown.
            if (r.Status != 404 || last) { reply = r; break; }
        }
        // No endpoint answered — a network fault, so the caller can retry the code.
        if (reply is null) throw network ?? new System.IO.IOException("login-code: no reachable endpoint");

        var json = reply.Json;
        if (!reply.IsSuccess)
        {
            var msg = JsonRead.Str(json, "error") ?? "";
            // A 401 whose error text mentions "pin" yields PinRequired when no PIN was sent and
            // InvalidPin when one was. A 401 without "pin" in its text becomes a generic Error.
            return reply.Status switch
            {
                401 => msg.Contains("pin", StringComparison.OrdinalIgnoreCase)
                    ? (string.IsNullOrWhiteSpace(pin) ? new QrLoginResult.PinRequired() : new QrLoginResult.InvalidPin())
                    : new QrLoginResult.Error(msg.Length > 0 ? msg : "Authentication failed"),
                403 => new QrLoginResult.Expired(),
                404 => new QrLoginResult.NotFound(),
                409 => new QrLoginResult.NotConnected(code),
                _ => new QrLoginResult.Error(msg.Length > 0 ? msg : ("Login failed (" + reply.Status + ")")),
            };
        }

        // The JSON body is assumed present on any successful reply.
        var session = SessionFrom(json!, out var error);
        if (session is null) return new QrLoginResult.Error(error ?? "Invalid auth response");
        if (!await _adopt(session, ct).ConfigureAwait(false)) return new QrLoginResult.Error("wrong_pool");
        return new QrLoginResult.Success(session);
    }

    /// <summary>Build the session from an authResult block.</summary>
    internal static QrSession? SessionFrom(JsonObject data, out string? error)
    {
        error = null;
        var auth = JsonRead.Obj(data, "authResult");
        var tokens = JsonRead.Obj(auth, "tokens");
        if (tokens is null) { error = "Invalid auth response"; return null; }

        // A non-null challengeName means the account still has a pending challenge, so no session
        // is built even though tokens came back.
        if (auth!.ContainsKey("challengeName") && auth["challengeName"] is not null)
        {
            error = "Account requires setup. Use email/password.";
            return null;
        }

        var idToken = JsonRead.NonBlank(tokens, "IdToken");
        var accessToken = JsonRead.NonBlank(tokens, "AccessToken");
        if (idToken is null || accessToken is null) { error = "Invalid auth response"; return null; }

        var issuer = Jwt.Claim(idToken, "iss") ?? "";
        // The pool id is the text after the issuer's last '/', so an issuer ending
        // ".../eu-west-1_Ab" gives "eu-west-1_Ab". A missing issuer gives an empty id, which falls
        // back to the placeholder below.
        var poolId = issuer[(issuer.LastIndexOf('/') + 1)..];

        return new QrSession
        {
            IdToken = idToken,
            AccessToken = accessToken,
            RefreshToken = JsonRead.NonBlank(tokens, "RefreshToken"),
            UserPoolId = string.IsNullOrWhiteSpace(poolId) ? "YOUR_USER_POOL_ID" : poolId,
            ClientId = Jwt.Claim(idToken, "aud") ?? "YOUR_CLIENT_ID",
            Email = JsonRead.Str(JsonRead.Obj(data, "user"), "email") ?? "",
            Sub = Jwt.Claim(idToken, "sub") ?? "",
            TargetPage = JsonRead.NonBlank(data, "targetPage"),
            RestrictNavigation = JsonRead.Bool(data, "restrictNavigation") ?? false,
            OrderStatusFilters = JsonRead.Strings(data, "orderStatusFilter")?.ToList(),
        };
    }
}
