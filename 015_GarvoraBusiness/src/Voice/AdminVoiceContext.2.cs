/*
 * Adapts an admin host to the voice context interface: locale and current page are read from the
 * host on each call, the app context is always "admin", and the menu and locations are copied into
 * new compact lists on each call.
 */
using Garvora.Voice;
using System.Collections.Generic;

namespace Garvora.Business.Voice;

/// <summary>
/// Admin-sovelluksen sisällön lähde Voice-assistentille: kieli, nykyinen sivu,
/// ruokalista ja toimipisteet luetaan isännältä.
/// </summary>
public sealed class AdminVoiceContext : IVoiceContextProvider
{
    private readonly IAdminVoiceHost host;

    public AdminVoiceContext(IAdminVoiceHost host) => this.host = host;

    public string Locale() => host.Locale;

    public string AppContext() => "admin";

    public string CurrentPage() => host.CurrentPage;

    /// <summary>
    /// Translation dictionaries are copied only when non-empty; a category or item with zero
    /// translations gets null rather than an empty dictionary.
    /// </summary>
    public IReadOnlyList<CategoryCompact> MenuData() => host.Categories
        .Select(c => new CategoryCompact
        {
            Id = c.Id,
            Name = c.Name,
            NameTranslations = c.NameTranslations.Count > 0
                ? new Dictionary<string, string>(c.NameTranslations)
                : null,
            Items = c.Items.Select(d => new MenuItemCompact
            {
                Id = d.Id,
                Name = d.Name,
                NameTranslations = d.NameTranslations.Count > 0
                    ? new Dictionary<string, string>(d.NameTranslations)
                    : null,
                Price = d.Price
            }).ToList()
        })
        .ToList();

    /// <summary>
    /// The location's DisplayName becomes the compact Name.
    /// </summary>
    public IReadOnlyList<LocationCompact> Locations() => host.Locations
        .Select(l => new LocationCompact
        {
            Id = l.Id,
            Name = l.DisplayName,
            Currency = l.Currency
        })
        .ToList();
}
