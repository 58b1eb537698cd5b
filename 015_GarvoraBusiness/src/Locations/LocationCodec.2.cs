/*
 * Converts a loaded location profile (JSON) into a LocationDraft for the editor, and turns two
 * drafts into a JSON patch that carries only what changed. FromProfile reads flat root keys plus
 * the nested settings object and its deliveryConfig, webAppearance, payments, kiosk and
 * telegramShop children, filling defaults wherever a value is absent. Diff compares the drafts
 * field by field, writing root-level keys directly to its result and collecting settings keys in a
 * separate object that is attached only when non-empty. The per-section helpers each return null
 * when nothing in their section changed, so untouched sections never appear in the patch. The
 * defaults used on load (ETA 30/15, 09:00–22:00 periods) are the same ones Diff falls back to when
 * text cannot be parsed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using static Garvora.Business.Data.Wire;

namespace Garvora.Business.Locations;

/// <summary>
/// Pure JSON ↔ <see cref="LocationDraft"/> conversion + diff-based change builder, so the
/// payload shape is defined exactly once.
/// </summary>
public static class LocationCodec
{
    // ── flat-key helpers (defensive: a malformed raw never throws) ────────────

    /// <summary>String leaf of a loaded profile object. Missing/null → "".</summary>
    private static string S(JsonObject? o, string key) => Str(o?[key]) ?? "";

    /// <summary>
    /// Returns the JSON boolean at key, or def when the object, the key or a boolean reading is
    /// missing; for example B(null, "closed", false) yields false.
    /// </summary>
    private static bool B(JsonObject? o, string key, bool def) => BoolN(o?[key]) ?? def;

    /// <summary>Numeric leaf as int: accepts a JSON number or a numeric string. Null when absent
    /// or not a number — callers keep the loaded value / default rather than guessing.</summary>
    private static int? I(JsonObject? o, string key)
    {
        // A missing object, a missing key or a non-value node (an object or array) all give null.
        if (o?[key] is not JsonValue v) return null;
        // An integer reading wins; otherwise a double is truncated toward zero, so 12.9 becomes
        // 12.
        if (Int(v) is { } i) return i;
        return Dbl(v) is { } d ? (int)d : null;
    }

    /// <summary>
    /// Yields null both when the key is absent and when it holds something other than an object, so
    /// callers can chain further lookups on the result.
    /// </summary>
    private static JsonObject? O(JsonObject? o, string key) => o?[key] as JsonObject;

    /// <summary>
    /// Renders a numeric leaf as editor text without culture effects: a long prints directly, a
    /// whole double such as 42.0 prints as "42", and 41.7 prints with the round-trip "R" format;
    /// anything else falls back to the string reading or "".
    /// </summary>
    private static string NumStr(JsonObject o, string key)
    {
        var n = o[key];
        if (Lng(n) is { } l) return l.ToString(CultureInfo.InvariantCulture);
        if (Dbl(n) is { } d) return d % 1 == 0 ? ((long)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString("R", CultureInfo.InvariantCulture);
        return Str(n) ?? "";
    }

    /// <summary>
    /// Whitespace-only input counts as blank, so "  " is replaced by the fallback.
    /// </summary>
    private static string IfBlank(this string s, string fallback) =>
        string.IsNullOrWhiteSpace(s) ? fallback : s;

    // ── FromProfile ───────────────────────────────────────────────────────────

    /// <summary>Project a loaded location profile object into a <see cref="LocationDraft"/>
    /// (read-only view of the nested server shape). Every knob the editor surfaces is mapped so
    /// a save can't blank a setting the operator never touched.</summary>
    public static LocationDraft FromProfile(JsonObject raw)
    {
        // settings falls back to an empty object because NumStr takes a non-null object and is
        // called on settings below; the nested lookups that follow then simply yield null.
        var settings = O(raw, "settings") ?? new JsonObject();
        var deliveryConfig = O(settings, "deliveryConfig");
        var webAppearance = O(settings, "webAppearance");
        var payments = O(settings, "payments");
        var kiosk = O(settings, "kiosk");
        var telegramShop = O(settings, "telegramShop");

        // Working hours: { "monday": { "closed": bool, "periods": [{ open, close }] } }.
        var hours = new Dictionary<string, WorkingDay>();
        // Only day entries that are objects are kept; a period with a blank open or close gets
        // 09:00 or 22:00 respectively, and any hours present at all switch HoursEnabled on.
        if (O(raw, "workingHours") is { } wh)
            foreach (var (day, node) in wh)
                if (node is JsonObject d)
                    hours[day] = new WorkingDay(Objects(d["periods"])
                        .Select(p => new WorkingPeriod(IfBlank(S(p, "open"), "09:00"), IfBlank(S(p, "close"), "22:00"))).ToList(),
                        B(d, "closed", false));

        // Tip presets are read up front because an empty list is replaced by "10", "15", "20"
        // before the values are joined into one comma-separated string.
        var presets = StrList(settings, "suggestedTipPercentages");
        var draft = new LocationDraft
        {
            Name = S(raw, "name"),
            DisplayName = S(raw, "displayName"),
            DisplayNameTranslations = StrMap(raw, "displayNameTranslations"),
            DisplayNameLanguage = S(raw, "displayNameLanguage") is { Length: > 0 } dnl ? dnl : null,
            PageTitle = S(raw, "pageTitle"),
            PageTitleTranslations = StrMap(raw, "pageTitleTranslations"),
            DomainName = S(raw, "domainName"),
            Address = S(raw, "address"),
            AddressTranslations = StrMap(raw, "addressTranslations"),
            Latitude = NumStr(raw, "latitude"),
            Longitude = NumStr(raw, "longitude"),
            Phone = S(raw, "phone"),
            Email = S(raw, "email"),
            SocialLinks = LocationDraft.SocialLinkKeys
                .Where(k => !string.IsNullOrWhiteSpace(S(raw, k)))
                .ToDictionary(k => k, k => S(raw, k)),
            TrackingCodes = LocationDraft.TrackingCodeKeys
                .Where(k => !string.IsNullOrWhiteSpace(S(raw, k)))
                .ToDictionary(k => k, k => S(raw, k)),
            HoursEnabled = hours.Count > 0,
            WorkingHours = hours,
            ScheduleExceptions = Objects(raw["scheduleExceptions"])
                .Select(e => new ScheduleException(S(e, "id"), S(e, "date"), S(e, "timeFrom"), S(e, "timeTo"), B(e, "isClosed", false)))
                .ToList(),
            HeroImageVersion = Lng(raw, "heroImageVersion"),
            LogoImageVersion = Lng(raw, "logoImageVersion"),
            Currency = IfBlank(S(settings, "currency"), "GEL"),
            Country = S(settings, "country"),
            Timezone = IfBlank(S(settings, "timezone"), S(raw, "timezone")),
            MenuLanguage = IfBlank(S(settings, "defaultLanguage"), "ka"),
            PosServiceMode = IfBlank(S(settings, "posServiceMode"), "table"),
            // Load prefers serviceCharge and falls back to serviceFeePercent.
            ServiceCharge = IfBlank(NumStr(settings, "serviceCharge"), NumStr(settings, "serviceFeePercent")),
            ServiceChargeType = IfBlank(S(settings, "serviceChargeType"), "percentage"),
            // Tip presets default to 10, 15, 20 when the operator never configured presets.
            TipsEnabled = B(settings, "tipsEnabled", false),
            AllowCustomTip = B(settings, "allowCustomTip", true),
            TipPresets = string.Join(", ", presets.Count > 0 ? presets : (IReadOnlyList<string>)["10", "15", "20"]),
            DineIn = B(settings, "dineInEnabled", true),
            Delivery = B(settings, "deliveryEnabled", false),
            Pickup = B(settings, "pickupEnabled", false),
            Reviews = B(settings, "reviewsEnabled", false),
            CallWaiter = B(settings, "callWaiterEnabled", false),
            OrderingDisabled = B(settings, "orderingDisabled", false),
            DeliveryEta = (I(O(deliveryConfig, "delivery"), "etaMinutes") ?? 30).ToString(CultureInfo.InvariantCulture),
            DeliveryScheduled = B(O(deliveryConfig, "delivery"), "allowScheduled", false),
            PickupEta = (I(O(deliveryConfig, "pickup"), "etaMinutes") ?? 15).ToString(CultureInfo.InvariantCulture),
            PickupScheduled = B(O(deliveryConfig, "pickup"), "allowScheduled", false),
            WhatsappEnabled = B(O(deliveryConfig, "whatsapp"), "enabled", false),
            WhatsappNumber = S(O(deliveryConfig, "whatsapp"), "number"),
            ShowCategoryMenu = B(settings, "showCategoryMenu", true),
            ShowPausedItems = B(settings, "showPausedItems", false),
            ShowStoplistItems = B(settings, "showStoplistItems", true),
            CookiesEnabled = B(settings, "cookiesEnabled", true),
            SharePlatformsSelected = StrList(settings, "sharePlatforms"),
            CardLayout = S(settings, "cardLayout"),
            BackgroundDisplayMode = S(settings, "backgroundDisplayMode"),
            WebAppearance = new WebAppearanceDraft(
                S(webAppearance, "accentColor"), S(webAppearance, "pageBackground"),
                S(webAppearance, "fontFamily"), S(webAppearance, "cornerStyle"),
                S(webAppearance, "welcomeText"),
                webAppearance is null ? null : StrMap(webAppearance, "welcomeTextTranslations")),
            Payments = new PaymentsDraft(
                B(payments, "onlineEnabled", false),
                O(payments, "providers")?
                    .Where(kv => kv.Value is JsonObject)
                    .ToDictionary(kv => kv.Key, kv => new PaymentProviderState(
                        B((JsonObject)kv.Value!, "enabled", false),
                        IfBlank(S((JsonObject)kv.Value!, "mode"), "test")))),
            Kiosk = new KioskDraft(
                B(kiosk, "enabled", false), B(kiosk, "requirePayment", false),
                B(kiosk, "payAtCounter", true), B(kiosk, "askName", false),
                B(kiosk, "tipPrompt", false), I(kiosk, "idleTimeoutSec")?.ToString(CultureInfo.InvariantCulture) ?? "",
                S(kiosk, "exitPin")),
            Telegram = new TelegramShopDraft(B(telegramShop, "enabled", false),
                S(telegramShop, "botToken"), S(telegramShop, "botUsername")),
            Marketplace = new MarketplaceDraft(B(settings, "embedding", false),
                B(settings, "supplierShop", false)),
        };
        // The caller is expected to keep this draft as the baseline: Diff compares the edited copy
        // against it, so every value mapped above becomes the "old" side.
        return draft;
    }

    // ── Diff ──────────────────────────────────────────────────────────────────

    private static double? ParseDecimal(string s) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Parsing is culture-invariant and accepts only integer text, so "15.5" or "" yields null and
    /// the caller's default applies.
    /// </summary>
    private static int? ParseInt(string s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    /// <summary>
    /// Writes a root text key only when the trimmed values differ, so "  Cafe " against "Cafe"
    /// sends nothing; a blank new value is sent as JSON null to clear the field.
    /// </summary>
    private static void PutText(JsonObject root, string key, string oldV, string newV)
    {
        if (oldV.Trim() == newV.Trim()) return;
        root[key] = string.IsNullOrWhiteSpace(newV) ? null : JsonValue.Create(newV.Trim());
    }

    /// <summary>
    /// Builds a partial map patch over the union of both key sets, comparing trimmed values with a
    /// missing key treated as "".
    /// </summary>
    private static JsonObject? DiffStrMap(IReadOnlyDictionary<string, string> old, IReadOnlyDictionary<string, string> @new)
    {
        // The SameMap check returns null early, so the caller can omit the key entirely.
        if (SameMap(old, @new)) return null;
        var output = new JsonObject();
        foreach (var k in old.Keys.Concat(@new.Keys).Distinct())
        {
            var o = old.TryGetValue(k, out var ov) ? ov.Trim() : "";
            var n = @new.TryGetValue(k, out var nv) ? nv.Trim() : "";
            // A key removed or blanked in the new map is written as null, so old {en:"A"} against
            // new {} produces {"en": null}.
            if (o != n) output[k] = string.IsNullOrWhiteSpace(n) ? null : JsonValue.Create(n);
        }
        return output.Count > 0 ? output : null;
    }

    /// <summary>Per-location settings patch shape. Diff-based: only keys the operator changed
    /// (null = clear).</summary>
    public static JsonObject Diff(LocationDraft old, LocationDraft @new)
    {
        // output holds root-level keys; settings collects nested keys and is attached at the end
        // only if something was written to it.
        var output = new JsonObject();
        var settings = new JsonObject();

        // Name is compared untrimmed but written trimmed, and unlike PutText a blank name is
        // written as "" rather than null.
        if (old.Name != @new.Name) output["name"] = @new.Name.Trim();
        PutText(output, "displayName", old.DisplayName, @new.DisplayName);
        if (DiffStrMap(old.DisplayNameTranslations, @new.DisplayNameTranslations) is { } dn)
            output["displayNameTranslations"] = dn;
        // A draft language of null is written as JSON null, clearing the stored value.
        if (old.DisplayNameLanguage != @new.DisplayNameLanguage)
            output["displayNameLanguage"] = @new.DisplayNameLanguage is { } dl ? JsonValue.Create(dl) : null;
        PutText(output, "pageTitle", old.PageTitle, @new.PageTitle);
        if (DiffStrMap(old.PageTitleTranslations, @new.PageTitleTranslations) is { } pt)
            output["pageTitleTranslations"] = pt;
        // A blank domain is never sent, so clearing the field leaves the stored value unchanged; a
        // non-blank one is trimmed and upper-cased before it is written.
        if (old.DomainName != @new.DomainName && !string.IsNullOrWhiteSpace(@new.DomainName))
            output["domainName"] = @new.DomainName.Trim().ToUpperInvariant();
        PutText(output, "address", old.Address, @new.Address);
        if (DiffStrMap(old.AddressTranslations, @new.AddressTranslations) is { } at)
            output["addressTranslations"] = at;
        // The raw strings are compared, then parsed with a comma treated as a decimal point
        // ("41,7" becomes 41.7); text that does not parse is sent as null.
        if (old.Latitude != @new.Latitude)
            output["latitude"] = ParseDecimal(@new.Latitude) is { } lat ? JsonValue.Create(lat) : null;
        if (old.Longitude != @new.Longitude)
            output["longitude"] = ParseDecimal(@new.Longitude) is { } lon ? JsonValue.Create(lon) : null;
        PutText(output, "phone", old.Phone, @new.Phone);
        PutText(output, "email", old.Email, @new.Email);
        // Social links and tracking codes live as flat root keys, so each changed entry is copied
        // onto output; the values already belong to the diff object and a JsonNode can have only
        // one parent, hence Clone, and ToList takes a snapshot before iterating.
        if (DiffStrMap(old.SocialLinks, @new.SocialLinks) is { } links)
            foreach (var (k, v) in links.ToList()) output[k] = Clone(v);
        if (DiffStrMap(old.TrackingCodes, @new.TrackingCodes) is { } codes)
            foreach (var (k, v) in codes.ToList()) output[k] = Clone(v);

        // Hours are sent only while HoursEnabled is true and the maps differ, and they are sent as
        // a full week built by Hours rather than as a partial map.
        if (@new.HoursEnabled && !SameMap(old.WorkingHours, @new.WorkingHours))
            output["workingHours"] = Hours(@new.WorkingHours);
        // Any difference in the list, as SequenceEqual sees it, resends the whole list; entries
        // with a blank date are dropped, and a blank id is made from Date + "_" + TimeFrom.
        if (!old.ScheduleExceptions.SequenceEqual(@new.ScheduleExceptions))
            output["scheduleExceptions"] = ArrOf(@new.ScheduleExceptions.Where(e => !string.IsNullOrWhiteSpace(e.Date)), e =>
                new JsonObject
                {
                    ["id"] = string.IsNullOrWhiteSpace(e.Id) ? e.Date + "_" + e.TimeFrom : e.Id,
                    ["date"] = e.Date,
                    ["timeFrom"] = e.TimeFrom,
                    ["timeTo"] = e.TimeTo,
                    ["isClosed"] = e.IsClosed,
                });

        // Timezone is written both at the root and under settings, matching FromProfile, which
        // reads settings first and the root second.
        if (old.Timezone != @new.Timezone)
        {
            output["timezone"] = string.IsNullOrWhiteSpace(@new.Timezone) ? null : JsonValue.Create(@new.Timezone.Trim());
            settings["timezone"] = string.IsNullOrWhiteSpace(@new.Timezone) ? null : JsonValue.Create(@new.Timezone.Trim());
        }
        // Currency and country are trimmed and upper-cased, so "gel " is written as "GEL"; a blank
        // value is written as "" rather than null.
        if (old.Currency != @new.Currency) settings["currency"] = @new.Currency.Trim().ToUpperInvariant();
        if (old.Country != @new.Country) settings["country"] = @new.Country.Trim().ToUpperInvariant();
        if (old.MenuLanguage != @new.MenuLanguage) settings["defaultLanguage"] = @new.MenuLanguage;
        if (old.PosServiceMode != @new.PosServiceMode) settings["posServiceMode"] = @new.PosServiceMode;
        // A change to either the amount or the type rewrites the charge block; "12,5" gives 12.5
        // with both enabled flags true, while "0" writes 0 with both flags false.
        if (old.ServiceCharge != @new.ServiceCharge || old.ServiceChargeType != @new.ServiceChargeType)
        {
            // serviceCharge and serviceFeePercent are written together so they stay in step.
            if (ParseDecimal(@new.ServiceCharge) is { } fee)
            {
                settings["serviceCharge"] = fee;
                settings["serviceChargeType"] = @new.ServiceChargeType;
                settings["serviceChargeEnabled"] = fee > 0;
                settings["serviceFeePercent"] = fee;
                settings["serviceFeeEnabled"] = fee > 0;
            }
            else if (string.IsNullOrWhiteSpace(@new.ServiceCharge))
            {
                settings["serviceCharge"] = null;
                settings["serviceChargeEnabled"] = false;
                settings["serviceFeePercent"] = null;
                settings["serviceFeeEnabled"] = false;
            }
        }
        if (old.TipsEnabled != @new.TipsEnabled) settings["tipsEnabled"] = @new.TipsEnabled;
        if (old.AllowCustomTip != @new.AllowCustomTip) settings["allowCustomTip"] = @new.AllowCustomTip;
        // The comparison is on the raw text, so "10,15" against "10, 15" resends the same parsed
        // list.
        if (old.TipPresets != @new.TipPresets)
            settings["suggestedTipPercentages"] = ArrOf(ParseTipPresets(@new.TipPresets), i => (JsonNode)JsonValue.Create(i));
        if (old.DineIn != @new.DineIn) settings["dineInEnabled"] = @new.DineIn;
        if (old.Delivery != @new.Delivery) settings["deliveryEnabled"] = @new.Delivery;
        if (old.Pickup != @new.Pickup) settings["pickupEnabled"] = @new.Pickup;
        if (old.Reviews != @new.Reviews) settings["reviewsEnabled"] = @new.Reviews;
        if (old.CallWaiter != @new.CallWaiter) settings["callWaiterEnabled"] = @new.CallWaiter;
        if (old.OrderingDisabled != @new.OrderingDisabled) settings["orderingDisabled"] = @new.OrderingDisabled;
        if (old.ShowCategoryMenu != @new.ShowCategoryMenu) settings["showCategoryMenu"] = @new.ShowCategoryMenu;
        if (old.ShowPausedItems != @new.ShowPausedItems) settings["showPausedItems"] = @new.ShowPausedItems;
        if (old.ShowStoplistItems != @new.ShowStoplistItems) settings["showStoplistItems"] = @new.ShowStoplistItems;
        if (old.CookiesEnabled != @new.CookiesEnabled) settings["cookiesEnabled"] = @new.CookiesEnabled;
        // SequenceEqual is order-sensitive, so reordering the selected platforms counts as a
        // change and resends the whole array.
        if (!old.SharePlatformsSelected.SequenceEqual(@new.SharePlatformsSelected))
            settings["sharePlatforms"] = StrArr(@new.SharePlatformsSelected);
        // Card layout and background mode are written untrimmed; blank values become null.
        if (old.CardLayout != @new.CardLayout)
            settings["cardLayout"] = string.IsNullOrWhiteSpace(@new.CardLayout) ? null : JsonValue.Create(@new.CardLayout);
        if (old.BackgroundDisplayMode != @new.BackgroundDisplayMode)
            settings["backgroundDisplayMode"] = string.IsNullOrWhiteSpace(@new.BackgroundDisplayMode) ? null : JsonValue.Create(@new.BackgroundDisplayMode);
        if (old.Marketplace.Embedding != @new.Marketplace.Embedding) settings["embedding"] = @new.Marketplace.Embedding;
        if (old.Marketplace.SupplierShop != @new.Marketplace.SupplierShop) settings["supplierShop"] = @new.Marketplace.SupplierShop;

        // Each helper returns null when its section is unchanged, so an empty section never
        // overwrites a stored one.
        if (DiffDeliveryConfig(old, @new) is { } dc) settings["deliveryConfig"] = dc;
        if (DiffWebAppearance(old.WebAppearance, @new.WebAppearance) is { } wa) settings["webAppearance"] = wa;
        if (DiffPayments(old.Payments, @new.Payments) is { } py) settings["payments"] = py;
        if (DiffKiosk(old.Kiosk, @new.Kiosk) is { } ki) settings["kiosk"] = ki;
        if (DiffTelegram(old.Telegram, @new.Telegram) is { } tg) settings["telegramShop"] = tg;

        // output is never null; a call where nothing changed returns an empty object.
        if (settings.Count > 0) output["settings"] = settings;
        return output;
    }

    /// <summary>
    /// Always emits every day in LocationDraft.Weekdays, so the server receives a complete week
    /// even when the draft map is partial.
    /// </summary>
    private static JsonObject Hours(IReadOnlyDictionary<string, WorkingDay> hours)
    {
        var json = new JsonObject();
        foreach (var day in LocationDraft.Weekdays)
        {
            // A day missing from the draft becomes open 09:00–22:00, and a day with no periods
            // gets that same single period even when it is marked closed.
            var d = hours.TryGetValue(day, out var v) ? v : new WorkingDay(new[] { new WorkingPeriod("09:00", "22:00") }, false);
            var periods = d.Periods.Count > 0 ? d.Periods : new[] { new WorkingPeriod("09:00", "22:00") };
            json[day] = new JsonObject
            {
                ["closed"] = d.Closed,
                ["periods"] = ArrOf(periods, p => (JsonNode)new JsonObject { ["open"] = p.Open, ["close"] = p.Close }),
            };
        }
        return json;
    }

    /// <summary>
    /// Each sub-object (delivery, pickup, whatsapp) is written whole whenever any of its fields
    /// changed, so its sibling values are resent with it.
    /// </summary>
    private static JsonObject? DiffDeliveryConfig(LocationDraft old, LocationDraft @new)
    {
        var output = new JsonObject();
        // The top-level Delivery flag is also mirrored here as delivery.enabled; an unparseable
        // ETA is sent as 30, or 15 for pickup, matching the load defaults.
        if (old.Delivery != @new.Delivery || old.DeliveryScheduled != @new.DeliveryScheduled || old.DeliveryEta != @new.DeliveryEta)
            output["delivery"] = new JsonObject { ["enabled"] = @new.Delivery, ["allowScheduled"] = @new.DeliveryScheduled, ["etaMinutes"] = ParseInt(@new.DeliveryEta) ?? 30 };
        if (old.Pickup != @new.Pickup || old.PickupScheduled != @new.PickupScheduled || old.PickupEta != @new.PickupEta)
            output["pickup"] = new JsonObject { ["enabled"] = @new.Pickup, ["allowScheduled"] = @new.PickupScheduled, ["etaMinutes"] = ParseInt(@new.PickupEta) ?? 15 };
        if (old.WhatsappEnabled != @new.WhatsappEnabled || old.WhatsappNumber != @new.WhatsappNumber)
            output["whatsapp"] = new JsonObject { ["enabled"] = @new.WhatsappEnabled, ["number"] = @new.WhatsappNumber.Trim() };
        return output.Count > 0 ? output : null;
    }

    private static JsonObject? DiffWebAppearance(WebAppearanceDraft old, WebAppearanceDraft @new)
    {
        var output = new JsonObject();
        // Compares the untrimmed values but writes trimmed text, with a blank value becoming null.
        void Leaf(string key, string o, string n)
        {
            if (o != n) output[key] = string.IsNullOrWhiteSpace(n) ? null : JsonValue.Create(n.Trim());
        }
        Leaf("accentColor", old.AccentColor, @new.AccentColor);
        Leaf("pageBackground", old.PageBackground, @new.PageBackground);
        Leaf("fontFamily", old.FontFamily, @new.FontFamily);
        Leaf("cornerStyle", old.CornerStyle, @new.CornerStyle);
        Leaf("welcomeText", old.WelcomeText, @new.WelcomeText);
        if (DiffStrMap(old.WelcomeTextTranslations, @new.WelcomeTextTranslations) is { } wt)
            output["welcomeTextTranslations"] = wt;
        return output.Count > 0 ? output : null;
    }

    /// <summary>
    /// onlineEnabled is sent only on change, and providers are diffed per key over the union of old
    /// and new.
    /// </summary>
    private static JsonObject? DiffPayments(PaymentsDraft old, PaymentsDraft @new)
    {
        var output = new JsonObject();
        if (old.OnlineEnabled != @new.OnlineEnabled) output["onlineEnabled"] = @new.OnlineEnabled;
        var providers = new JsonObject();
        foreach (var key in old.Providers.Keys.Concat(@new.Providers.Keys).Distinct())
        {
            old.Providers.TryGetValue(key, out var o);
            @new.Providers.TryGetValue(key, out var n);
            // A provider present only in the old map has n null and is skipped, so nothing is sent
            // for it; a changed or added provider is written with both enabled and mode.
            if (o != n && n is not null)
                providers[key] = new JsonObject { ["enabled"] = n.Enabled, ["mode"] = n.Mode };
        }
        if (providers.Count > 0) output["providers"] = providers;
        return output.Count > 0 ? output : null;
    }

    private static JsonObject? DiffKiosk(KioskDraft old, KioskDraft @new)
    {
        // When the two drafts compare equal, null is returned without building an object.
        if (old == @new) return null;
        var output = new JsonObject();
        if (old.Enabled != @new.Enabled) output["enabled"] = @new.Enabled;
        if (old.RequirePayment != @new.RequirePayment) output["requirePayment"] = @new.RequirePayment;
        if (old.PayAtCounter != @new.PayAtCounter) output["payAtCounter"] = @new.PayAtCounter;
        if (old.AskName != @new.AskName) output["askName"] = @new.AskName;
        if (old.TipPrompt != @new.TipPrompt) output["tipPrompt"] = @new.TipPrompt;
        // An idle timeout that does not parse as an integer, including "", is sent as null.
        if (old.IdleTimeoutSec != @new.IdleTimeoutSec)
            output["idleTimeoutSec"] = ParseInt(@new.IdleTimeoutSec) is { } i ? JsonValue.Create(i) : null;
        // The exit PIN is compared untrimmed and written trimmed, with a blank PIN sent as null.
        if (old.ExitPin != @new.ExitPin)
            output["exitPin"] = string.IsNullOrWhiteSpace(@new.ExitPin) ? null : JsonValue.Create(@new.ExitPin.Trim());
        return output.Count > 0 ? output : null;
    }

    private static JsonObject? DiffTelegram(TelegramShopDraft old, TelegramShopDraft @new)
    {
        // Same shape as DiffKiosk: an early null when the drafts are equal, then one key per
        // changed field, with blank token or username text sent as null.
        if (old == @new) return null;
        var output = new JsonObject();
        if (old.Enabled != @new.Enabled) output["enabled"] = @new.Enabled;
        if (old.BotToken != @new.BotToken)
            output["botToken"] = string.IsNullOrWhiteSpace(@new.BotToken) ? null : JsonValue.Create(@new.BotToken.Trim());
        if (old.BotUsername != @new.BotUsername)
            output["botUsername"] = string.IsNullOrWhiteSpace(@new.BotUsername) ? null : JsonValue.Create(@new.BotUsername.Trim());
        return output.Count > 0 ? output : null;
    }

    /// <summary>Comma-separated tip percentages → unique 0–100 ints in input order.
    /// Garbage tokens are dropped, not errors.</summary>
    public static IReadOnlyList<int> ParseTipPresets(string csv) =>
        csv.Split(',', ';', ' ').Select(s => ParseInt(s.Trim()))
            .Where(i => i is >= 0 and <= 100).Select(i => i!.Value).Distinct().ToList();
}
