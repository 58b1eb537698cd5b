/*
 * Wraps the pairing-code endpoints of ConnectApi. IssueAsync requests a new code and can revoke
 * older ones in the same call. StatusAsync polls a code. RevokeAsync and RevokeSessionAsync
 * withdraw codes or the session a code produced. Replies go through the static parsers into
 * LinkCode and LinkStatus. Non-success responses are thrown as the exception ConnectApi.Fail
 * builds.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

// Pairing-flow routes: desktop asks for a fresh short code + QR,
// polls it for redemption, revokes it before that.

namespace Garvora.Business.Devices;

public sealed class LinkCodeApi
{
    private readonly ConnectApi _api;

    public LinkCodeApi(ConnectApi api)
    {
        _api = api;
    }

    public async Task<LinkCode> IssueAsync(
        IReadOnlyList<string> revoke, CancellationToken ct = default)
    {
        var b = new JsonObject();
        // The revoke key is left out for an empty list, so the body is then just an empty object.
        if (revoke.Count > 0) b["revoke"] = Wire.StrArr(revoke);
        var r = await _api.PostAsync(
            "/auth/link-code", b, ct).ConfigureAwait(false);
        if (!r.Ok) throw ConnectApi.Fail(r);
        return ParseIssue(r.Body) ??
               throw new ConnectApiException("bad_response", r.Status);
    }

    public async Task RevokeAsync(
        IReadOnlyList<string> codes, CancellationToken ct = default)
    {
        // With no codes there is nothing to revoke, so no request is sent.
        if (codes.Count == 0) return;
        await _api.PostAsync("/auth/link-code", new JsonObject
        {
            ["revoke"] = Wire.StrArr(codes),
            ["issue"] = false,
        }, ct).ConfigureAwait(false);
    }

    public async Task<LinkStatus> StatusAsync(string code, CancellationToken ct = default)
    {
        // The code is escaped so characters such as & or + cannot alter the query string.
        var r = await _api.GetAsync(
            "/auth/link-code?code=" + Uri.EscapeDataString(code), ct).ConfigureAwait(false);
        if (!r.Ok) throw ConnectApi.Fail(r);
        return ParseStatus(r.Body);
    }

    public async Task<LinkStatus> RevokeSessionAsync(string code, CancellationToken ct = default)
    {
        var r = await _api.PostAsync("/auth/link-code/revoke-session",
            new JsonObject { ["code"] = code }, ct).ConfigureAwait(false);
        if (!r.Ok) throw ConnectApi.Fail(r);
        return ParseStatus(r.Body);
    }

    public static LinkCode? ParseIssue(JsonObject o)
    {
        string? c = ConnectJson.S(o, "code");
        // expiresAt is only read once a code exists; a missing or unparseable value returns null,
        // which IssueAsync turns into bad_response.
        string? e = c is null ? null : ConnectJson.S(o, "expiresAt");
        if (c is not null && e is not null &&
            ParseIso(e) is { } exp)
        {
            var rs = Wire.Int(o, "rotateSec");
            // A missing, zero or negative rotateSec falls back to 60, so 30 stays 30 and -5
            // becomes 60.
            int period = rs is { } v && v > 0 ? v : 60;
            return new LinkCode(c, exp, period);
        }
        return null;
    }

    public static LinkStatus ParseStatus(JsonObject o)
    {
        // Any other state value, including a missing one, is treated as expired.
        string state = ConnectJson.S(o, "state") switch
        {
            "used" => "used",
            "pending" => "pending",
            _ => "expired",
        };
        LinkDevice? dev = null;
        if (o["device"] is JsonObject d)
        {
            // Every kind other than "app" is recorded as "browser".
            dev = new LinkDevice(
                ConnectJson.S(d, "kind") == "app"
                    ? "app"
                    : "browser",
                ConnectJson.S(d, "app"),
                ConnectJson.S(d, "os"),
                ConnectJson.S(d, "model"),
                ConnectJson.S(d, "browser"));
        }
        return new LinkStatus(state,
            ConnectJson.S(o, "usedAt"),
            dev,
            ConnectJson.S(o, "ip"),
            ConnectJson.S(o, "country"),
            Wire.BoolN(o, "revoked") ?? false);
    }

    /// <summary>
    /// Trailing slashes are trimmed and a blank lang becomes "en", so base "web/", lang " ", code
    /// "A B" gives "web/en/login?code=A%20B".
    /// </summary>
    public static string QrUrl(string adminWebBase, string lang, string code) =>
        $"{adminWebBase.TrimEnd('/')}/{(string.IsNullOrWhiteSpace(lang) ? "en" : lang)}/login?code={Uri.EscapeDataString(code)}";

    /// <summary>
    /// AssumeUniversal reads timestamps without an offset as UTC, and text that cannot be parsed
    /// yields null.
    /// </summary>
    internal static DateTimeOffset? ParseIso(string iso) =>
        DateTimeOffset.TryParse(
            iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var d) ? d : null;
}
