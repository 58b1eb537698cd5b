using System.Text.Json.Nodes;
using Garvora.Business.Locations;
using Garvora.Business.Menu;

namespace Garvora.Business.Voice;

/// <summary>
/// Data seam for the desktop assistant: the page hosts implement this against their
/// write paths, AdminVoiceContext adapts it to the tool layer.
/// </summary>
public interface IAdminVoiceHost
{
    string Locale { get; }
    string CurrentPage { get; }
    /// <summary>
    /// Page tab / page sub-tab (e.g. finance/overview), when a page keeps them.
    /// </summary>
    string? CurrentTab => null;

    /// <summary>
    /// Null by default, like CurrentTab.
    /// </summary>
    string? CurrentSubTab => null;

    /// <summary>
    /// Serve-UI windows open over the page; null by default.
    /// </summary>
    IReadOnlyList<Garvora.Voice.WindowContextEntry>? Windows => null;

    /// <summary>
    /// Entity whose detail is open in the serve UI, when the shell tracks one.
    /// </summary>
    Garvora.Voice.VoiceOpenEntity? OpenEntity => null;
    IReadOnlyList<CategorySummary> Categories { get; }
    IReadOnlyList<LocationInfo> Locations { get; }
    /// <summary>
    /// Null when no venue is selected; the context then reports no location id and no timezone.
    /// </summary>
    LocationInfo? Selected { get; }

    /// <summary>
    /// Web-admin origin for deep links; defaults to null.
    /// </summary>
    string? BrandAdminWebBase => null;

    /// <summary>Feature flag gating the web-UI claim; defaults off.</summary>
    bool InputFormsEnabled => false;
    Task<bool> SetPriceAsync(string categoryId, string itemId, double price);

    /// <summary>
    /// Apply an admin-authored dish delta (open-vocabulary keys: barcode, weight,
    /// conditions, ...).
    /// </summary>
    Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta);
    /// <summary>
    /// This is the stop-list toggle; DeleteDishAsync is the call that removes the dish.
    /// </summary>
    Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until);
    Task<bool> SetStatusAsync(string categoryId, string itemId, string status);

    /// <summary>Hard-delete the dish — not a stop-list flag.</summary>
    Task<bool> DeleteDishAsync(string categoryId, string itemId);

    /// <summary>Same dish, another category.</summary>
    Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target);

    /// <summary>
    /// Create a dish in an existing category.
    /// </summary>
    Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem);
    Task<bool> CreateCategoryAsync(string name);
    Task<bool> RenameCategoryAsync(string categoryId, string name,
        IReadOnlyDictionary<string, string> nameTranslations);

    /// <summary>Edit the venue itself: open-vocabulary location fields.</summary>
    Task<bool> SaveLocationAsync(string locationId, JsonObject updates);

    void RefreshMenu();
    void RefreshLocations();
    void RefreshAccount();

    /// <summary>
    /// Fan a voice-applied mutation out to the page's other consumers,
    /// off the executed receipt.
    /// </summary>
    void RefreshEditors(Garvora.Voice.VoiceMutationReceipt receipt);
    void LoadProducts();
    /// <summary>Switch to a shell tab.</summary>
    void Navigate(VoiceTab tab);

    /// <summary>
    /// Open a page section, optionally on one of its tabs; false by default.
    /// </summary>
    bool OpenSection(string page, string? tab = null) => false;
}

/// <summary>
/// Maps shell tabs and window routes to assistant page names.
/// </summary>
public static class AdminVoicePages
{
    /// <summary>Page name for a main-tree tab, or null when the tree offers no destination.</summary>
    public static string? ForTab(string tabId) => tabId switch
    {
        "menu" => "menu",
        "labels" => "labels",
        "codes" => "client-codes",
        "locations" => "locations",
        "orders" => "orders",
        "phone" => "calls",
        "account" => "settings",
        _ => null,
    };

    /// <summary>
    /// Page and default tab for a window route; (null, null) when the route is unknown.
    /// </summary>
    public static (string? Page, string? DefaultTab) ForRoute(string route) => route switch
    {
        "customers" => ("customers", null),
        "staff" => ("staff", null),
        "analytics" => ("finance", null),
        "shift-tasks" => ("tasks", null),
        "guest-chat" => ("team-chat", "guests"),
        "leads" => ("leads", null),
        "reservations" => ("tables", null),
        "enrollments" => ("classes", null),
        "mail" => ("mail", "inbox"),
        "mail-settings" => ("mail", "settings"),
        "tsd" => ("inventory", "tsd"),
        "salon" => ("appointments", null),
        "shop" => ("menu", null),
        "consultant" => ("knowledge-base", null),
        _ => (null, null),
    };
}

/// <summary>
/// Every member reads the host at call time and nothing is cached, so answers follow the page as it
/// changes.
/// </summary>
public sealed class AdminVoiceContext(IAdminVoiceHost host) : Garvora.Voice.IVoiceContextProvider
{
    public string Locale() => host.Locale;
    /// <summary>
    /// Always "admin" for this adapter.
    /// </summary>
    public string AppContext() => "admin";
    public string? CurrentPage() => host.CurrentPage;
    public string? CurrentTab() => host.CurrentTab;
    public string? CurrentSubTab() => host.CurrentSubTab;
    public IReadOnlyList<Garvora.Voice.WindowContextEntry>? Windows() => host.Windows;
    public Garvora.Voice.VoiceOpenEntity? OpenEntity() => host.OpenEntity;
    public string? LocationId() => host.Selected?.Id;
    public string? Timezone() => host.Selected?.Timezone;

    // admin answering is always an assistant turn: links answer.
    public bool AnswerLinks() => true;
    /// <summary>
    /// Null unless the host overrides it.
    /// </summary>
    public string? BrandAdminWebBase() => host.BrandAdminWebBase;

    /// <summary>
    /// Input forms are advertised only when the host turns the flag on, which is off by default.
    /// </summary>
    public Garvora.Voice.ClientCapabilities ClientCaps() => Garvora.Voice.AssistantClientCaps.WindowsAdmin(host.InputFormsEnabled);

    /// <summary>
    /// Builds fresh lists on every call. Translation maps are copied, and an empty map is passed on
    /// as null.
    /// </summary>
    public IReadOnlyList<Garvora.Voice.CategoryCompact> MenuData() => host.Categories
        .Select(c => new Garvora.Voice.CategoryCompact
        {
            Id = c.Id, Name = c.Name,
            NameTranslations = c.NameTranslations.Count > 0 ? new Dictionary<string, string>(c.NameTranslations) : null,
            Items = c.Items.Select(d => new Garvora.Voice.MenuItemCompact
            {
                Id = d.Id, Name = d.Name,
                NameTranslations = d.NameTranslations.Count > 0 ? new Dictionary<string, string>(d.NameTranslations) : null,
                Price = d.Price,
            }).ToList(),
        }).ToList();

    /// <summary>
    /// The venue's DisplayName is what goes out as Name.
    /// </summary>
    public IReadOnlyList<Garvora.Voice.LocationCompact> Locations() => host.Locations.Select(l => new Garvora.Voice.LocationCompact
    {
        Id = l.Id, Name = l.DisplayName, Currency = l.Currency, BusinessType = l.BusinessType,
        Timezone = l.Timezone,
    }).ToList();
}
