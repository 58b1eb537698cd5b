namespace Garvora.Orders.Logic;

/// <summary>
/// Picks the absolute logo image URL to return for a location, so a customer device renders the location's
/// avatar rather than a bundled asset.
/// </summary>
/// <remarks>
/// The path is always <c>{imagesBase}/{DOMAIN}/img/logo/medium.webp</c>: a function of the location's
/// <c>domain</c>, never of its stored filename. The domain is uppercased for the key.
/// <c>Url</c> returns null when there is no image, no usable domain or no https base, so the caller omits the
/// field and the device falls back to its own asset rather than receive a broken URL.
/// </remarks>
public static class LocationLogo
{
    /// <summary>
    /// The absolute logo URL for a location, or <c>null</c> when it has no uploaded logo, has no domain to
    /// derive the path from, or <c>imagesBase</c> is not a usable origin.
    /// </summary>
    public static string? Url(string? imagesBase, string? domain, string? logoImage, string? logoImagePath)
    {
        // Either field being set counts as an uploaded logo, but neither value goes into the URL.
        if (string.IsNullOrWhiteSpace(logoImage) && string.IsNullOrWhiteSpace(logoImagePath))
        {
            return null;
        }

        // Uppercase the domain for the key. Drop it rather than build a malformed URL if it is absent or
        // contains a path separator or whitespace.
        var dom = domain?.Trim().ToUpperInvariant();
        // Trim runs first, so surrounding spaces are accepted. Only whitespace inside the domain
        // rejects it.
        if (string.IsNullOrEmpty(dom) || dom.Any(c => c is '/' || char.IsWhiteSpace(c)))
        {
            return null;
        }

        // All trailing slashes are stripped so the join below never doubles them. The https check
        // after this is ordinal and case-sensitive, so an uppercase scheme is rejected.
        var trimmed = imagesBase?.Trim().TrimEnd('/');

        // Only a full https origin can yield an absolute, loadable URL. Anything else is a misconfiguration:
        // drop the logo rather than emit a base the device cannot resolve.
        if (trimmed is null || !trimmed.StartsWith("https://", StringComparison.Ordinal))
        {
            return null;
        }

        // For domain " abc ", this yields "{base}/ABC/img/logo/medium.webp".
        return $"{trimmed}/{dom}/img/logo/medium.webp";
    }
}
