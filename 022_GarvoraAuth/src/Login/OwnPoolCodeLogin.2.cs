/*
 * Completes QR-code and device-code sign-ins against one user pool. A returned session is accepted
 * only when it belongs to that pool, and it is then turned into stored tokens through the save
 * callback supplied by the caller.
 */
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;
using Garvora.Core.Models;

namespace Garvora.Auth.Login;

public sealed record OwnPool(string UserPoolId, string ClientId)
{
    public static readonly OwnPool Board =
        new("<board-user-pool-id>", "<board-client-id>");

    public static readonly OwnPool LegacyBoard =
        new("<legacy-board-user-pool-id>", "<legacy-board-client-id>");

    /// <summary>
    /// The pool id and the client id must both match.
    /// </summary>
    public bool Owns(QrSession s) => s.UserPoolId == UserPoolId && s.ClientId == ClientId;
}

public sealed class OwnPoolCodeLogin
{
    public const string WrongPool = "wrong_pool";

    private readonly AuthHttp http;
    private readonly Func<AuthTokens, CancellationToken, Task> save;

    public OwnPoolCodeLogin(OwnPool pool, AuthHttp http,
        Func<AuthTokens, CancellationToken, Task> save, BrandInfo? brand = null)
    {
        Pool = pool; this.http = http; this.save = save; Brand = brand ?? Brands.GarvoraCom;
    }

    public BrandInfo Brand { get; }
    public OwnPool Pool { get; }

    /// <summary>
    /// Each read of this property builds a new client.
    /// </summary>
    public IDeviceCodeApi DeviceCode =>
        new DeviceCodeClient(http, (s, b, ct) => AdoptAsync(s, b, ct));

    public Task<QrLoginResult> LoginWithCodeAsync(string raw, CancellationToken ct = default) =>
        new QrAuthRepository(http, (s, c) => AdoptAsync(s, Brand, c), Brand).LoginWithCodeAsync(CodeExtract.Code(raw), ct: ct);

    private async Task<bool> AdoptAsync(QrSession session, BrandInfo b, CancellationToken ct)
    {
        // A session from any other pool returns false without saving anything.
        if (!Pool.Owns(session)) return false;
        await save(TokensOf(session, b), ct).ConfigureAwait(false);
        return true;
    }

    public static AuthTokens TokensOf(QrSession s, BrandInfo b) => new()
    {
        IdToken = s.IdToken, AccessToken = s.AccessToken, RefreshToken = s.RefreshToken,
        ClientId = s.ClientId, UserPoolId = s.UserPoolId,
        Circuit = b.Circuit == BrandCircuit.Yc ? "yc" : "aws",
        BrandDomain = b.Domain,
    };
}
