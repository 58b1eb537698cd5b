using System.Text.Json.Serialization;
using Garvora.Core.Config;
using Garvora.Core.Net;

namespace Garvora.Auth.Tokens;

/// <summary>
/// Токены и метки сессии (ADR-028/034/052): помимо токенов хранит <see cref="ClientId"/>/<see cref="UserPoolId"/>
/// пула, контур и домен бренда.
/// </summary>
public sealed record AuthTokens
{
    /// <summary>ID-токен сессии.</summary>
    public required string IdToken { get; init; }
    /// <summary>Access-токен сессии.</summary>
    public required string AccessToken { get; init; }
    /// <summary>Refresh-токен бренда; <c>null</c>, если сервер его не выдал.</summary>
    public string? RefreshToken { get; init; }
    /// <summary>App client пула; при обновлении токенов сохраняется из исходной сессии.</summary>
    public string ClientId { get; init; } = Brands.Legacy.UserPoolClientId;
    /// <summary>Пул пользователей сессии; на AWS по нему определяется бренд в <see cref="ResolvedBrand"/>.</summary>
    public string UserPoolId { get; init; } = Brands.Legacy.UserPoolId;
    /// <summary>
    /// Контур, в котором получены эти токены (ADR-052): wire <see cref="CircuitWire"/>; <c>null</c> у
    /// legacy-сессии (= AWS).
    /// </summary>
    public string? Circuit { get; init; }
    /// <summary>
    /// Домен бренда, проставленный вызывающим: вместе с <see cref="Circuit"/> однозначно
    /// ведёт к ветке и <see cref="BrandInfo"/> без перебора пула (только на AWS пулы общие).
    /// </summary>
    public string? BrandDomain { get; init; }
    /// <summary>
    /// Признак dormant-копии сессии (ADR-033).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] // false (носитель штатного сценария) не пишется: файлы сессий до появления поля не меняются байт-в-байт
    public bool Dormant { get; init; }

    /// <summary>Unix-секунда <c>exp</c> из payload ID-токена; 0, если claim недоступен.</summary>
    [JsonIgnore] public long ExpiresAtEpochSec => Jwt.ExpiresAt(IdToken);

    /// <summary>
    /// <paramref name="skewSec"/> закрывает дрейф часов;
    /// недоступный claim считается просрочкой.
    /// </summary>
    public bool IsExpired(long nowSec, long skewSec = 120)
    {
        // ExpiresAtEpochSec is 0 when the exp claim cannot be read.
        var exp = ExpiresAtEpochSec;
        // Example: with exp = 10,000 and the default skew of 120, the tokens count as expired from
        // nowSec 9,880 on. With exp = 0 they are always expired.
        return exp == 0 || nowSec >= exp - skewSec;
    }

    /// <summary>
    /// Копия с метками сессии из исходных токенов: <c>ClientId</c>/<c>UserPoolId</c> — всегда исходные,
    /// <c>Circuit</c>/<c>BrandDomain</c> — свои, если заданы, иначе исходные.
    /// </summary>
    /// <param name="original">Исходные токены; берутся метки <c>ClientId</c>, <c>UserPoolId</c>, <c>Circuit</c>, <c>BrandDomain</c>.</param>
    public AuthTokens KeepingSessionLabelsOf(AuthTokens original)
        => this with
        {
            ClientId = original.ClientId,
            UserPoolId = original.UserPoolId,
            Circuit = Circuit ?? original.Circuit,
            BrandDomain = BrandDomain ?? original.BrandDomain,
        };

    /// <summary>
    /// Контур по метке сессии: нет/неизвестна = AWS (legacy, ADR-052).
    /// </summary>
    public BrandCircuit ResolvedCircuit() => CircuitWire.Parse(Circuit);

    /// <summary>
    /// Бренд сессии без перебора пула: по домену, если его контур совпадает с контуром сессии; на AWS — по пулу
    /// (неизвестный или общий с legacy пул = legacy-бренд); на YC — первый бренд контура, иначе legacy (ADR-052).
    /// </summary>
    public BrandInfo ResolvedBrand()
    {
        // A null or unrecognised Circuit resolves to AWS, so legacy sessions without the field
        // stay on AWS.
        var circuit = ResolvedCircuit();
        // A domain match is accepted only when that brand's circuit equals the session's circuit.
        // A domain from the other circuit falls through to the lookups below.
        if (Brands.ByDomain(BrandDomain) is { Circuit: var circ } b && circ == circuit) return b;
        // On AWS, the brand comes from the user pool. An unknown pool, or one shared with the
        // legacy brand, resolves to the legacy brand.
        if (circuit == BrandCircuit.Aws)
            return Brands.ByUserPoolId(UserPoolId) is { } legacy && !Brands.SamePool(legacy, Brands.Legacy)
                ? legacy : Brands.Legacy;
        // On YC, no pool lookup is done. The result is the first YC brand in Brands order, or the
        // legacy brand if there is none.
        return Brands.OfCircuit(BrandCircuit.Yc).FirstOrDefault() ?? Brands.Legacy;
    }

    /// <summary>
    /// Копия с метками контура и домена бренда; существующая сессия не меняется.
    /// </summary>
    public AuthTokens Tagged(BrandInfo brand) => this with { Circuit = CircuitWire.Of(brand.Circuit), BrandDomain = brand.Domain };

    /// <summary>Представление без токенов.</summary>
    public override string ToString() => $"AuthTokens(circuit={Circuit ?? "-"}, brand={BrandDomain ?? "-"}, exp={ExpiresAtEpochSec}{(Dormant ? ", dormant" : "")})";
}
