/*
 * Defines an immutable snapshot of one location's editable settings, together with static lists of
 * key names and option values: weekday slugs, social-link and tracking-code keys, share platforms,
 * card layouts, font presets, corner styles and background modes. The public constructor fills
 * every reference-typed property with a non-null starting value. The private constructor taking a
 * LocationDraft is the copy constructor that C# `with` expressions call on a sealed record. It
 * copies property by property, so dictionaries, lists and nested drafts are shared between the
 * original and the copy rather than cloned.
 */
using System.Collections.Generic;

namespace Garvora.Business.Locations;

/// <summary>
/// Plain record carried between the web edit form and the admin location route.
///
/// Location-specific only: shop-level fields (ordering enable, base currency,
/// locations cap, slug) are deliberately absent.
///
/// Defaults: strings default to "" and dictionaries to an empty dictionary,
/// except Currency ("GEL"), MenuLanguage ("ka"), PosServiceMode ("table"),
/// ServiceChargeType ("percentage"), TipPresets ("10, 15, 20"),
/// DeliveryEta ("30") and PickupEta ("15").
/// </summary>
public sealed record LocationDraft
{
    /// <summary>
    /// Seven slugs in Monday-to-Sunday order, all lower-case.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Weekdays =
        ["monday","tuesday","wednesday","thursday","friday","saturday","sunday"];

    /// <summary>
    /// Fifteen key names, in camelCase, unlike the lower-case slugs in the other lists; nothing in
    /// this record checks SocialLinks keys against this list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> SocialLinkKeys =
        ["facebookUrl","instagramUrl","youtubeUrl","tiktokUrl","whatsappNumber","twitterUrl","telegramUrl","tripadvisorUrl","googleMapsUrl","yandexMapsUrl","yelpUrl","woltUrl","glovoUrl","boltFoodUrl","bookingUrl"];

    /// <summary>
    /// Ten key names; nothing in this record checks TrackingCodes keys against this list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> TrackingCodeKeys =
        ["googleTrackingId","facebookPixelId","yandexMetrikaId","vkPixelId","tiktokPixelId","twitterPixelId","snapPixelId","pinterestTagId","linkedInInsightTagId","microsoftClarityId"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> SharePlatforms =
        ["instagram","pinterest","twitter","facebook","whatsapp","telegram","vk","copy"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> CardLayouts =
        ["list","grid-1","grid-2","grid-3","compact","wide","story"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> FontPresetIds =
        ["inter","roboto","open-sans","montserrat","nunito","comfortaa","lora","playfair-display","merriweather","oswald"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> CornerStyles =
        ["sharp","rounded","pill"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> BgDisplayModes =
        ["cover","repeat"];


    /// <summary>
    /// One shared empty instance assigned to five dictionary properties by the public constructor,
    /// so default drafts all point at the same object. Because record equality compares these
    /// properties by reference, two drafts holding equal content in separate dictionaries compare
    /// unequal.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    /// <summary>
    /// Bool properties not set here (HoursEnabled, TipsEnabled, Delivery, Pickup, Reviews,
    /// CallWaiter, OrderingDisabled, DeliveryScheduled, PickupScheduled, WhatsappEnabled,
    /// ShowPausedItems) start false. DisplayNameLanguage and both image versions start null.
    /// AllowCustomTip, DineIn, ShowCategoryMenu, ShowStoplistItems and CookiesEnabled start true.
    /// </summary>
    public LocationDraft()
    {
        Name = "";
        DisplayName = "";
        DisplayNameTranslations = Empty;
        PageTitle = "";
        PageTitleTranslations = Empty;
        DomainName = "";
        Address = "";
        AddressTranslations = Empty;
        Latitude = "";
        Longitude = "";
        Phone = "";
        Email = "";
        SocialLinks = Empty;
        TrackingCodes = Empty;
        // A fresh dictionary rather than Empty because the value type differs; no weekday has an
        // entry until a caller supplies one.
        WorkingHours = new Dictionary<string, WorkingDay>();
        ScheduleExceptions = System.Array.Empty<ScheduleException>();
        Currency = "GEL";
        Country = "";
        Timezone = "";
        MenuLanguage = "ka";
        PosServiceMode = "table";
        ServiceCharge = "";
        ServiceChargeType = "percentage";
        AllowCustomTip = true;
        TipPresets = "10, 15, 20";
        DineIn = true;
        DeliveryEta = "30";
        PickupEta = "15";
        WhatsappNumber = "";
        ShowCategoryMenu = true;
        ShowStoplistItems = true;
        CookiesEnabled = true;
        SharePlatformsSelected = System.Array.Empty<string>();
        // Both start as "", which matches no entry of CardLayouts or BgDisplayModes.
        CardLayout = "";
        BackgroundDisplayMode = "";
        // Each construction creates new nested draft instances, so separately constructed drafts
        // do not share them.
        WebAppearance = new WebAppearanceDraft("", "", "", "", "", null);
        Payments = new PaymentsDraft(false, null);
        Kiosk = new KioskDraft(false, false, true, false, false, "", "");
        Telegram = new TelegramShopDraft(false, "", "");
        Marketplace = new MarketplaceDraft(false, false);
    }

    /// <summary>
    /// Every property must be assigned here. A property left out would come back as its default
    /// (null for strings) in every `with` copy, and the public constructor's defaults would not
    /// apply.
    /// </summary>
    private LocationDraft(LocationDraft original)
    {
        Name = original.Name;
        DisplayName = original.DisplayName;
        DisplayNameTranslations = original.DisplayNameTranslations;
        DisplayNameLanguage = original.DisplayNameLanguage;
        PageTitle = original.PageTitle;
        PageTitleTranslations = original.PageTitleTranslations;
        DomainName = original.DomainName;
        Address = original.Address;
        AddressTranslations = original.AddressTranslations;
        Latitude = original.Latitude;
        Longitude = original.Longitude;
        Phone = original.Phone;
        Email = original.Email;
        SocialLinks = original.SocialLinks;
        TrackingCodes = original.TrackingCodes;
        HoursEnabled = original.HoursEnabled;
        WorkingHours = original.WorkingHours;
        ScheduleExceptions = original.ScheduleExceptions;
        HeroImageVersion = original.HeroImageVersion;
        LogoImageVersion = original.LogoImageVersion;
        Currency = original.Currency;
        Country = original.Country;
        Timezone = original.Timezone;
        MenuLanguage = original.MenuLanguage;
        PosServiceMode = original.PosServiceMode;
        ServiceCharge = original.ServiceCharge;
        ServiceChargeType = original.ServiceChargeType;
        TipsEnabled = original.TipsEnabled;
        AllowCustomTip = original.AllowCustomTip;
        TipPresets = original.TipPresets;
        DineIn = original.DineIn;
        Delivery = original.Delivery;
        Pickup = original.Pickup;
        Reviews = original.Reviews;
        CallWaiter = original.CallWaiter;
        OrderingDisabled = original.OrderingDisabled;
        DeliveryEta = original.DeliveryEta;
        DeliveryScheduled = original.DeliveryScheduled;
        PickupEta = original.PickupEta;
        PickupScheduled = original.PickupScheduled;
        WhatsappEnabled = original.WhatsappEnabled;
        WhatsappNumber = original.WhatsappNumber;
        ShowCategoryMenu = original.ShowCategoryMenu;
        ShowPausedItems = original.ShowPausedItems;
        ShowStoplistItems = original.ShowStoplistItems;
        CookiesEnabled = original.CookiesEnabled;
        SharePlatformsSelected = original.SharePlatformsSelected;
        CardLayout = original.CardLayout;
        BackgroundDisplayMode = original.BackgroundDisplayMode;
        WebAppearance = original.WebAppearance;
        Payments = original.Payments;
        Kiosk = original.Kiosk;
        Telegram = original.Telegram;
        Marketplace = original.Marketplace;
    }

    public string Name { get; init; }
    public string DisplayName { get; init; }
    public IReadOnlyDictionary<string, string> DisplayNameTranslations { get; init; }
    public string? DisplayNameLanguage { get; init; }
    public string PageTitle { get; init; }
    public IReadOnlyDictionary<string, string> PageTitleTranslations { get; init; }
    public string DomainName { get; init; }
    public string Address { get; init; }
    public IReadOnlyDictionary<string, string> AddressTranslations { get; init; }
    /// <summary>
    /// Kept as text exactly as stored; no parsing or range check happens in this record.
    /// </summary>
    public string Latitude { get; init; }
    public string Longitude { get; init; }
    public string Phone { get; init; }
    public string Email { get; init; }
    public IReadOnlyDictionary<string, string> SocialLinks { get; init; }
    public IReadOnlyDictionary<string, string> TrackingCodes { get; init; }
    public bool HoursEnabled { get; init; }
    /// <summary>
    /// Keyed by weekday slug (see <see cref="Weekdays"/>).
    /// </summary>
    public IReadOnlyDictionary<string, WorkingDay> WorkingHours { get; init; }
    public IReadOnlyList<ScheduleException> ScheduleExceptions { get; init; }
    /// <summary>
    /// Null unless a caller sets a value; the constructor never assigns these.
    /// </summary>
    public long? HeroImageVersion { get; init; }
    public long? LogoImageVersion { get; init; }
    public string Currency { get; init; }
    public string Country { get; init; }
    public string Timezone { get; init; }
    public string MenuLanguage { get; init; }
    public string PosServiceMode { get; init; }
    /// <summary>
    /// Text paired with ServiceChargeType; the default pair is "" with "percentage".
    /// </summary>
    public string ServiceCharge { get; init; }
    public string ServiceChargeType { get; init; }
    public bool TipsEnabled { get; init; }
    public bool AllowCustomTip { get; init; }
    /// <summary>
    /// One comma-separated string, not a list; for example, the default "10, 15, 20" is stored
    /// as-is, and any splitting happens outside this record.
    /// </summary>
    public string TipPresets { get; init; }
    public bool DineIn { get; init; }
    public bool Delivery { get; init; }
    public bool Pickup { get; init; }
    public bool Reviews { get; init; }
    public bool CallWaiter { get; init; }
    public bool OrderingDisabled { get; init; }
    /// <summary>
    /// Text, not a number; the defaults "30" here and "15" for PickupEta are stored as strings.
    /// </summary>
    public string DeliveryEta { get; init; }
    public bool DeliveryScheduled { get; init; }
    public string PickupEta { get; init; }
    public bool PickupScheduled { get; init; }
    public bool WhatsappEnabled { get; init; }
    public string WhatsappNumber { get; init; }
    public bool ShowCategoryMenu { get; init; }
    public bool ShowPausedItems { get; init; }
    public bool ShowStoplistItems { get; init; }
    public bool CookiesEnabled { get; init; }
    /// <summary>
    /// Nothing here checks entries against SharePlatforms or removes duplicates; the default is an
    /// empty array.
    /// </summary>
    public IReadOnlyList<string> SharePlatformsSelected { get; init; }
    public string CardLayout { get; init; }
    public string BackgroundDisplayMode { get; init; }
    /// <summary>
    /// These nested drafts are shared, not cloned, by `with` copies. Replacing one in a copy leaves
    /// the original untouched, but both copies point at the same nested instance until it is
    /// replaced.
    /// </summary>
    public WebAppearanceDraft WebAppearance { get; init; }
    public PaymentsDraft Payments { get; init; }
    public KioskDraft Kiosk { get; init; }
    public TelegramShopDraft Telegram { get; init; }
    public MarketplaceDraft Marketplace { get; init; }
}
