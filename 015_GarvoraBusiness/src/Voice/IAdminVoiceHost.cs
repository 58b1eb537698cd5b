/*
 * Lets voice control read the current screen state (locale, page, menu categories, locations and
 * the selected location) and act on it. Menu and location changes are async and report their
 * outcome as a bool. Refresh and navigation calls return nothing. RefreshEditors takes the receipt
 * of a voice mutation. VoiceTab lists the sections that Navigate can switch to.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Voice;

namespace Garvora.Business.Voice;

/// <summary>Хост голосового управления: состояние экрана и операции над меню и локациями.</summary>
public interface IAdminVoiceHost
{
    string Locale { get; }
    string CurrentPage { get; }
    IReadOnlyList<CategorySummary> Categories { get; }
    IReadOnlyList<LocationInfo> Locations { get; }
    LocationInfo? Selected { get; }

    Task<bool> SetPriceAsync(string categoryId, string itemId, double price);
    Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta);
    Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until);
    Task<bool> SetStatusAsync(string categoryId, string itemId, string status);
    Task<bool> DeleteDishAsync(string categoryId, string itemId);
    Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target);
    Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem);
    Task<bool> CreateCategoryAsync(string name);
    Task<bool> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string> nameTranslations);
    Task<bool> SaveLocationAsync(string locationId, JsonObject updates);
    void RefreshMenu();
    void RefreshLocations();
    void RefreshAccount();
    void LoadProducts();
    void RefreshEditors(VoiceMutationReceipt receipt);
    void Navigate(VoiceTab tab);
}

/// <summary>Раздел, в который переходит голосовая команда.</summary>
public enum VoiceTab
{
    Menu,
    Labels,
    Codes,
    Locations,
    Orders,
    Account,
}
