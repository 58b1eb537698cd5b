using Garvora.Auth.Aws;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Auth.Sessions
{

    /// <summary>
    /// The live <see cref="IContourAuthPort"/> — the only place that decides which
    /// provider a <see cref="BrandInfo"/> runs on.
    /// </summary>
    public sealed class ContourAuthHttp : IContourAuthPort
    {
        private CognitoIdpClient cognito;
        private System.Func<BrandInfo, IYcAuthApi> ycApi;

        /// <param name="idp">The Cognito identity provider client.</param>
        /// <param name="yc">The YC auth API for a brand.</param>
        public ContourAuthHttp(CognitoIdpClient idp, Func<BrandInfo, IYcAuthApi> yc)
        {
            cognito = idp;
            ycApi = yc;
        }

        /// <summary>The brand's circuit picks the client; Cognito uses the brand's pool and client id.</summary>
        public Task<AuthTokens> PasswordAsync(BrandInfo brand, string email, string password, CancellationToken ct = default)
        {
            // Only BrandCircuit.Aws uses the user pool; every other circuit value falls
            // through to the YC API.
            return brand.Circuit == BrandCircuit.Aws
                ? cognito.For(brand).InitiateUserPasswordAsync(brand.UserPoolClientId, email, password, ct)
                : ycApi(brand).LoginAsync(email, password, null, ct);
        }

        public Task<AuthTokens> RefreshAsync(AuthTokens tokens, CancellationToken ct = default)
        {
            // Routes by the circuit and brand resolved from the tokens themselves, not a caller's
            // brand. A missing refresh token is sent as an empty string rather than skipped.
            return tokens.ResolvedCircuit() is not BrandCircuit.Aws
                ? ycApi(tokens.ResolvedBrand()).RefreshAsync(tokens.RefreshToken ?? "", null, ct)
                : cognito.For(tokens.UserPoolId).InitiateRefreshAsync(tokens.ClientId, tokens.RefreshToken ?? "", ct);
        }

        /// <summary>Revoke the refresh token; nothing to revoke is done already.</summary>
        public Task RevokeAsync(AuthTokens tokens, CancellationToken ct = default)
        {
            string? token = tokens.RefreshToken;

            // A null or empty refresh token completes at once with no provider call; otherwise
            // routing matches RefreshAsync.
            return string.IsNullOrEmpty(token)
                ? Task.CompletedTask
                : tokens.ResolvedCircuit() is not BrandCircuit.Aws
                ? ycApi(tokens.ResolvedBrand()).LogoutAsync(token, ct)
                : cognito.For(tokens.UserPoolId).RevokeTokenAsync(tokens.ClientId, token, ct);
        }

    }

}
