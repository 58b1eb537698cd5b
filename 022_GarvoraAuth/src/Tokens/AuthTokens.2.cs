using System.Text.Json.Serialization;
using Garvora.Core.Config;
using Garvora.Core.Net;

namespace Garvora.Auth.Tokens;

/// <summary>
/// A value record, so the relabelling helpers return copies through with-expressions and leave the
/// original session untouched.
/// </summary>
public sealed record AuthTokens
{
    public required string IdToken { get; init; }
    public required string AccessToken { get; init; }

    /// <summary>Absent when the grant was ROPC (no refresh token).</summary>
    public string? RefreshToken { get; init; }

    // ── Session labels ──────────────────────────────────────────────────────
    // Which Cognito pool issued these tokens. The pool travels with the session
    // instead of being resolved from whatever the current default is.
    public string? ClientId { get; init; } = "COGNITO_APP_CLIENT_ID";
    /// <summary>
    /// These placeholder defaults apply only when a deserialized blob omits the field.
    /// KeepingSessionLabelsOf always overwrites both from the original session.
    /// </summary>
    public string? UserPoolId { get; init; } = "COGNITO_USER_POOL_ID";

    /// <summary>Wire form of the issuing <see cref="BrandCircuit"/> — see
    /// <see cref="CircuitWire"/>. Null only for sessions written before this label existed;
    /// treat that as <see cref="BrandCircuit.Live"/> (the only circuit that had a user pool).</summary>
    public string? Circuit { get; init; }

    /// <summary>Public domain of the issuing brand. Informational.</summary>
    public string? BrandDomain { get; init; }

    /// <summary>Marks a dormant session. Written to JSON only when set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Dormant { get; init; }

    /// <summary>
    /// Derived from the ID token, not the access token, so both expiry checks follow the same
    /// claim. Computed on every read and never serialized, so it cannot drift from the token.
    /// </summary>
    [JsonIgnore] public long ExpiresAtEpochSec => Jwt.ExpiresAt(IdToken);

    /// <summary>
    /// The default skew of 120 seconds treats a token as expired two minutes early. For example,
    /// with exp 1000, any nowSec of 880 or later returns true.
    /// </summary>
    public bool IsExpired(long nowSec, long skewSec = 120)
    {
        var exp = ExpiresAtEpochSec;
        // An exp of 0 counts as expired, so a token whose expiry cannot be read is never trusted
        // as live.
        return exp == 0 || nowSec >= exp - skewSec;
    }

    /// <summary>
    /// Carries the issuing pool over from <paramref name="original"/>: a refresh answers
    /// for the pool that issued the token it is refreshing. The brand labels fall back to
    /// the original's when these tokens carry none.
    /// </summary>
    public AuthTokens KeepingSessionLabelsOf(AuthTokens original) => this with
    {
        ClientId = original.ClientId,
        UserPoolId = original.UserPoolId,
        Circuit = Circuit ?? original.Circuit,
        BrandDomain = BrandDomain ?? original.BrandDomain,
    };

    // ── Brand resolution ────────────────────────────────────────────────────
    //
    // A session predating the labels has no `circuit`/`brandDomain`: it was minted
    // by the only Cognito pool there was, which is the live one. Assume that and
    // keep working — the alternative is signing every existing user out.

    /// <summary>The circuit these tokens answer for — <see cref="BrandCircuit.Live"/> when unlabeled.</summary>
    public BrandCircuit ResolvedCircuit() => CircuitWire.Parse(Circuit);

    /// <summary>
    /// The registry brand these tokens answer for: the recorded brand when it belongs
    /// to the resolved circuit. Otherwise falls back to the live circuit's first brand,
    /// or to the legacy brand.
    /// </summary>
    public BrandInfo ResolvedBrand()
    {
        // An unlabeled session resolves here, so a null Circuit still yields a circuit to compare
        // against.
        var circuit = ResolvedCircuit();
        var recorded = Brands.ByDomain(BrandDomain);
        // The recorded domain is honoured only when its brand sits on the resolved circuit. A
        // mismatched pair falls through to the defaults.
        if (recorded != null && recorded.Circuit == circuit) return recorded;
        // When the circuit is not the default, the first live brand is used, with Legacy as a
        // fallback if the live circuit has no brands. The default circuit maps straight to Legacy.
        return circuit != default(BrandCircuit)
            ? Brands.OfCircuit(BrandCircuit.Live).FirstOrDefault() ?? Brands.Legacy
            : Brands.Legacy;
    }

    /// <summary>Re-tags these tokens for <paramref name="brand"/>. The session stays
    /// whoever signed it — only its label moves (see <see cref="CircuitWire"/>).</summary>
    public AuthTokens Tagged(BrandInfo brand) => this with
    {
        Circuit = CircuitWire.Of(brand.Circuit),
        BrandDomain = brand.Domain,
    };

    public override string ToString() =>
        $"AuthTokens(circuit={Circuit ?? "-"}, brand={BrandDomain ?? "-"}, exp={ExpiresAtEpochSec}{(Dormant ? ", dormant" : "")})";
}
