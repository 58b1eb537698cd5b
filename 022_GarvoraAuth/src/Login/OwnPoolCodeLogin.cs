using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;
using Garvora.Core.Models;

namespace Garvora.Auth.Login;

/// Log a Garvora account in by its Cognito ID Token — against the ONE pool
/// you own (`OwnPool`), never the caller's brand.
public sealed class OwnPoolCodeLogin
{
    /// Non-publishing sign-in wrong-account marker — the desktop's console copy gates on
    /// literal `"wrong_pool"` (raw lands on the typed `DeviceCodeOutcome.WrongAccount`).
    public const string WrongPool = "wrong_pool";

    private OwnPool pc;
    private AuthHttp pd;
    private Func<AuthTokens, CancellationToken, Task> pe;

    public OwnPoolCodeLogin(OwnPool pool, AuthHttp http, Func<AuthTokens, CancellationToken, Task> save, BrandInfo brand = null)
    {
        pc = pool;
        pd = http;
        pe = save;
        // A null brand falls back to Brands.GarvoraCom.
        Brand = brand ?? Brands.GarvoraCom;
    }

    /// Brand that resolved the client id — anchors an adopted session's ecosystem (the pool's tokens
    /// don't name their brand, so the desktop can't infer a subdomain-host adoption's ecosystem).
    public BrandInfo Brand
    {
        get;
    }

    /// Pool this login belongs to — its query (`?pool=` / `?cl=`) counts as ours.
    public OwnPool Pool => pc;

    /// Pool-qualified sign-in for the desktop / mobile handshake: adopts only THIS pool's codes
    /// (owned codes that miss the ring 409:`wrong_pool`), mints our tokens, returns the typed target.
    public IDeviceCodeApi DeviceCode
    {
        get
        {
            // Each get builds a new client. The brand that the client passes in, not this login's
            // Brand, is the one stamped on the saved tokens.
            return new DeviceCodeClient(pd, delegate (QrSession s, BrandInfo b, CancellationToken ct) {
                return AdoptAsync(s, b, ct);
            });
        }
    }

    /// Log in by code (CLI / bots): pasted account code → verified against THIS pool, or throws
    /// `AuthException(WrongPool)` when the code isn't ours (`BadSignature` stays the keychain's bogus).
    public Task<QrLoginResult> LoginWithCodeAsync(string raw, CancellationToken ct = default)
    {
        // The pasted text goes through CodeExtract.Code before the repository sees it. Adoption
        // here always stamps this login's own Brand.
        return new QrAuthRepository(pd, delegate (QrSession s, CancellationToken c) {
            return AdoptAsync(s, Brand, c);
        }, Brand).LoginWithCodeAsync(CodeExtract.Code(raw), null, ct);
    }

    private async Task<bool> AdoptAsync(QrSession session, BrandInfo b, CancellationToken ct)
    {
        // A session from any other pool or client is refused before anything is saved, so the save
        // callback only ever sees this pool's sessions.
        if (!pc.Owns(session))
        {
            return false;
        }
        // Tokens are saved before success is reported. If the save throws, the exception
        // propagates and adoption never returns true.
        await pe(TokensOf(session, b), ct).ConfigureAwait(false);
        return true;
    }

    /// The login's tokens as `AuthTokens`, stamped from the resolved brand selection — the desktop
    /// persists these verbatim (the client id names the issuing pool; mismatched-pool tokens would
    /// 401 every refresh). Circuit/Domain anchor every ecosystem rule to the circuit that minted the
    /// session.
    public static AuthTokens TokensOf(QrSession s, BrandInfo b)
    {
        // Any circuit other than Yandex is written as "aws". The domain comes from the brand, not
        // from the session.
        return new AuthTokens { IdToken = s.IdToken, AccessToken = s.AccessToken, RefreshToken = s.RefreshToken, ClientId = s.ClientId, UserPoolId = s.UserPoolId, Circuit = (b.Circuit == BrandCircuit.Yc) ? "yc" : "aws", BrandDomain = b.Domain };
    }
}
