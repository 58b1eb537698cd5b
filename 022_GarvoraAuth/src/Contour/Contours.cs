/*
 * Builds and reads contour keys, which are strings made of a circuit prefix plus a pool id or a
 * lowercased domain. Of maps one brand to its key, and All and BrandsOf run that mapping over the
 * brand registry, while CircuitOf reads the circuit back from the prefix. OfIdToken gets a key
 * from the id token's issuer claim, and OfTokens prefers that key for AWS tokens. TokenMatches
 * checks the issuer key against an expected contour, and SlotSecretName turns a key into a
 * fixed-length storage name.
 */
using Garvora.Core.Config;
using Garvora.Core.Net;

using System.Security.Cryptography;
using System.Text;

namespace Garvora.Auth.Contour;

/// Contour tokens — the backends mint their OWN session artifacts, so session⇒adopt⇒me⇒keys must all
/// stay BACKEND-LOCAL. Keys: `"aws:<poolId>"`/`"yc:<domain>"`/`"yc:*"`; every reader re-resolves the
/// stored token's REAL issuer first — sticky circuit ≠ token circuit on a shared machine.
public static class Contours
{
    public const string AwsPrefix = "aws:";
    public const string YcPrefix = "yc:";
    public const string YcIssuer = "yc:*";

    public static string Of(BrandInfo brand)
    {
        if (brand.Circuit == BrandCircuit.Aws)
        {
            // An AWS brand with a blank pool id falls back to the legacy pool's id, so several
            // brands can share one key.
            return string.Concat(AwsPrefix, (string.IsNullOrWhiteSpace(brand.UserPoolId) ? Brands.Legacy.UserPoolId : brand.UserPoolId));
        }
        // Trimming and lowercasing make " Example.COM " and "example.com" produce the same key.
        return string.Concat(YcPrefix, brand.Domain.Trim().ToLowerInvariant());
    }

    public static IReadOnlyList<string> All()
    {
        // Ordinal Distinct merges brands that share a pool into one entry, keeping the order in
        // which they first appear in Brands.All.
        return Brands.All.Select<BrandInfo, string>(Of).Distinct<string>(StringComparer.Ordinal).ToList();
    }

    public static IReadOnlyList<BrandInfo> BrandsOf(string contour)
    {
        // Matching recomputes Of for every brand; a null contour gives an empty list instead of a
        // match.
        if (contour is not null)
        {
            return Brands.All.Where<BrandInfo>(delegate (BrandInfo b) {
                return Of(b) == contour;
            }).ToList();
        }
        return new List<BrandInfo>();
    }

    public static BrandCircuit? CircuitOf(string contour)
    {
        BrandCircuit? circuit;
        if (contour is null)
        {
            circuit = null;
        }
        else
        {
            // The prefix test is ordinal and case-sensitive, so "AWS:..." gives null.
            if (contour.StartsWith(AwsPrefix, StringComparison.Ordinal))
            {
                circuit = BrandCircuit.Aws;
            }
            else if (contour.StartsWith(YcPrefix, StringComparison.Ordinal))
            {
                circuit = BrandCircuit.Yc;
            }
            else
            {
                circuit = null;
            }
        }
        return circuit;
    }

    /// The anchor for operations scoped to a contour: a yc contour's own first brand, or the registry's
    /// pool representative for an AWS contour.
    public static BrandInfo? Representative(string contour)
    {
        var brand = BrandsOf(contour).FirstOrDefault<BrandInfo>();
        if (brand is null)
        {
            return null;
        }
        if (brand.Circuit != BrandCircuit.Aws)
        {
            return brand;
        }
        return Brands.PoolRepresentative(brand);
    }

    public static string OfTokens(Tokens.AuthTokens tokens)
    {
        // Yc tokens are keyed by their resolved brand's domain, because OfIdToken only reports the
        // generic "yc:*" for a non-Cognito issuer.
        if (tokens.ResolvedCircuit() == BrandCircuit.Yc)
        {
            return Of(tokens.ResolvedBrand());
        }
        var contour = OfIdToken(tokens.IdToken);
        // If the issuer key is "yc:*" or unreadable, the key falls back to the stored pool id, or
        // the legacy pool when that is blank.
        if (contour is not null && contour != YcIssuer)
        {
            return contour;
        }
        var poolId = (string.IsNullOrWhiteSpace(tokens.UserPoolId) ? Brands.Legacy.UserPoolId : tokens.UserPoolId);
        return string.Concat(AwsPrefix, poolId);
    }

    public static string? OfIdToken(string idToken)
    {
        var iss = Jwt.Claim(idToken, "iss");
        if (string.IsNullOrWhiteSpace(iss))
        {
            return null;
        }
        // The pool id is taken after the last slash, so ".../eu-west-1_Ab" gives
        // "aws:eu-west-1_Ab"; a last segment without '_' gives null.
        if (iss.Contains("cognito-idp.", StringComparison.Ordinal))
        {
            var slash = iss.LastIndexOf('/');
            var pool = (slash < 0) ? "" : iss.Substring(slash + 1, iss.Length - (slash + 1));
            if (!pool.Contains('_'))
            {
                return null;
            }
            return AwsPrefix + pool;
        }
        return YcIssuer;
    }

    /// Adopt verification: reject yc:*⇄AWS cross issuance (`client_login.md` § Ecosystem selection).
    /// Non-JWT (test/opaque) ids pass through.
    public static bool TokenMatches(string idToken, string contour)
    {
        var token = OfIdToken(idToken);
        if (token is null)
        {
            return true;
        }
        // A Cognito-derived key must equal the contour exactly; "yc:*" passes when the contour's
        // circuit reads as Yc.
        if (!(token == YcIssuer))
        {
            return token == contour;
        }
        return CircuitOf(contour).GetValueOrDefault() == BrandCircuit.Yc;
    }

    public static string SlotSecretName(string contour)
    {
        // The name uses the first 16 hex characters of the key's UTF-8 SHA-256, lowercased, so it
        // has a fixed length and holds no raw pool id or domain.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(contour));
        return "auth.tokens.c-" + Convert.ToHexString(hash).Substring(0, 16).ToLowerInvariant();
    }
}
