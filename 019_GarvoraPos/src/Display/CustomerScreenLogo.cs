using Garvora.Orders.Logic;

namespace Garvora.Pos.Display;

/// <summary>
/// The customer screen’s idle logo; the logo rules themselves live once in
/// <see cref="Garvora.Orders.Logic.LocationLogo"/>.
/// </summary>
public static class CustomerScreenLogo
{
    /// <summary>
    /// <paramref name="imagesBase"/> is the images root; <paramref name="logoImage"/> and
    /// <paramref name="logoImagePath"/> are passed on unchanged.
    /// </summary>
    public static string? Url(string imagesBase, string domain, string logoImage, string logoImagePath)
        => LocationLogo.Url(imagesBase, domain, logoImage, logoImagePath);
}
