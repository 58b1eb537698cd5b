using System.Text.Json.Nodes;
using Garvora.Business.Locations;
using Garvora.Business.Menu;

namespace Garvora.Business.Voice;

/// <summary>
/// The program's <see cref="IAdminVoiceHost"/>: the admin page state the assistant reads (menu, locations, the
/// selected venue, the page) kept from the repositories' last reads, and every write sent through
/// <see cref="MenuRepository"/> and <see cref="LocationsRepository"/> as the sidebar cards send it. A write is
/// true when its signal was taken.
/// </summary>
public sealed class RepositoryVoiceHost(MenuRepository menu, LocationsRepository locations, string locale) : IAdminVoiceHost
{
    public string Locale => locale;
    public string CurrentPage { get; private set; } = "menu";
    public IReadOnlyList<CategorySummary> Categories { get; private set; } = [];
    public IReadOnlyList<LocationInfo> Locations { get; private set; } = [];
    public LocationInfo? Selected { get; set; }
    public IReadOnlyList<(string Id, string Name)> Products { get; private set; } = [];

    /// <summary>Raised when the assistant switches the shell to another tab.</summary>
    public event Action<VoiceTab>? Navigated;

    /// <summary>Set by the shell that shows the back office: opens a page (a window route) on it, false when it has none.</summary>
    public Func<string, string?, bool>? SectionOpener { get; set; }

    public Task<bool> SetPriceAsync(string categoryId, string itemId, double price) =>
        Ok(menu.SetPriceAsync(categoryId, itemId, price));
    public Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta) =>
        Ok(menu.UpdateDishDeltaAsync(categoryId, itemId, delta));
    public Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until) =>
        Ok(menu.Set86Async(categoryId, itemId, stoplist, until));
    public Task<bool> SetStatusAsync(string categoryId, string itemId, string status) =>
        Ok(menu.SetStatusAsync(categoryId, itemId, status));
    public Task<bool> DeleteDishAsync(string categoryId, string itemId) => Ok(menu.DeleteDishAsync(categoryId, itemId));
    public Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target) =>
        Ok(menu.MoveDishToCategoryAsync(itemId, sourceCategoryId, target.Id, target.Name, target.NameTranslations));
    public Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem) =>
        Ok(menu.CreateDishAsync(categoryId, categoryName, menuItem));
    public Task<bool> CreateCategoryAsync(string name) =>
        Ok(menu.CreateCategoryAsync(Guid.NewGuid().ToString("N")[..12], name, null, Categories.Count));
    public Task<bool> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string> nameTranslations) =>
        Ok(menu.RenameCategoryAsync(categoryId, name, nameTranslations));
    public Task<bool> SaveLocationAsync(string locationId, JsonObject updates) => Ok(locations.SaveLocationAsync(locationId, updates));

    /// <summary>The menu read again; once read, the open tabs reload too (<see cref="EditorsRefreshed"/>), as after every
    /// applied edit.</summary>
    public void RefreshMenu() => _ = RefreshMenuAsync();
    private async Task RefreshMenuAsync()
    {
        await menu.LoadCategoriesAsync(s => Categories = s.Value).ConfigureAwait(false);
        EditorsRefreshed?.Invoke();
    }
    public void RefreshLocations() => _ = locations.LoadLocationsAsync(s =>
    {
        Locations = s.Value;
        Selected = Selected is { } cur ? s.Value.FirstOrDefault(l => l.Id == cur.Id) ?? cur : s.Value.FirstOrDefault();
    });
    // What this host shows of the account is its venues: LocationsRepository builds them from the owner's profile.
    public void RefreshAccount() => RefreshLocations();
    /// <summary>Raised after a voice change has the menu reloaded: the open tabs, which read their own repositories, reload too.</summary>
    public event Action? EditorsRefreshed;

    public void RefreshEditors(Garvora.Voice.VoiceMutationReceipt receipt)
    {
        RefreshMenu();
        RefreshLocations();
    }
    public void LoadProducts() => _ = menu.LoadProductsAsync(s => Products = s.Value);

    public void Navigate(VoiceTab tab)
    {
        CurrentPage = AdminVoicePages.ForTab(tab.ToString().ToLowerInvariant()) ?? CurrentPage;
        Navigated?.Invoke(tab);
    }

    public bool OpenSection(string page, string? tab = null)
    {
        if (SectionOpener?.Invoke(page, tab) != true) return false;
        CurrentPage = page;
        return true;
    }

    private static async Task<bool> Ok(Task<Garvora.Core.Models.SignalResult> write) => (await write.ConfigureAwait(false)).Success;
}
