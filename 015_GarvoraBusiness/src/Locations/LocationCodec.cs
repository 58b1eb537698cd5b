/*
 * Turns a location profile JSON object into an editable LocationDraft and turns a pair of drafts
 * back into the smallest JSON object that carries only the edits. FromProfile reads top-level
 * columns and the nested settings sections through small readers that accept a missing parent, and
 * fills blanks with fixed defaults. Diff compares the draft decoded from the server with an edited
 * draft field by field, writing top-level keys into one object and settings keys into a second one
 * that is attached only when it gains a key. Because the defaults become the baseline, a default
 * such as currency GEL is never sent unless the user changes it.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Locations;

/// <summary>
/// Decodes the platform's location + settings.* shape into a
/// <see cref="LocationDraft"/>, encodes a draft subset back to the
/// minimal PATCH body.
///
/// Server contract: a key that is present updates the field (null
/// clears it); omit a key to leave the field untouched. Structural
/// columns (timezone, workingHours, scheduleExceptions) are
/// whole-block: send the full value. Translation maps and settings
/// writes merge key-by-key — only changed keys go.
/// </summary>
public static class LocationCodec
{
    // -----------------------------------------------------------------
    // raw profile JSON -> draft
    // -----------------------------------------------------------------

    private static string S(JsonObject? o, string key) => Wire.Str(o?[key]) ?? "";
    /// <summary>
    /// Falls back to def whenever Wire.BoolN yields null, which covers a missing parent section,
    /// since o?[key] is then null.
    /// </summary>
    private static bool B(JsonObject? o, string key, bool def) => Wire.BoolN(o?[key]) ?? def;
    /// <summary>
    /// Only a JsonValue node counts; an integer read is tried first, then a double cast to int, so
    /// a stored 29.7 becomes 29 by truncation.
    /// </summary>
    private static int? I(JsonObject? o, string key) =>
        o?[key] is JsonValue v
            ? Wire.Int(v) ?? (int?)Wire.Dbl(v)
            : null;

    /// <summary>
    /// The as cast makes a key holding an array, string or number read the same as a missing key.
    /// </summary>
    private static JsonObject? O(JsonObject? o, string key) => o?[key] as JsonObject;

    /// <summary>
    /// Renders a stored number as edit-box text, trying a whole number, then a double, then a
    /// string, and returning empty text when none of them match.
    /// </summary>
    private static string NumStr(JsonObject o, string key)
    {
        JsonNode? n = o[key];
        long? l = Wire.Lng(n);
        // A value read as a long is printed as-is, for example 44 gives "44".
        if (l is not null) return l.Value.ToString(CultureInfo.InvariantCulture);
        double? d = Wire.Dbl(n);
        if (d is not null)
        {
            // Prefer a bare integer so 34 doesn't echo back as 34.0.
            if (d % 1 == 0) return ((long)d.Value).ToString(CultureInfo.InvariantCulture);
            // The "R" format keeps enough digits to parse back to the same double, so 41.7151
            // stays "41.7151".
            return d.Value.ToString("R", CultureInfo.InvariantCulture);
        }
        // Covers a number stored as JSON text; a missing key gives an empty string.
        return Wire.Str(n) ?? "";
    }

    /// <summary>
    /// Whitespace-only text counts as blank; as an extension it is called both as s.IfBlank(x) and
    /// as IfBlank(s, x).
    /// </summary>
    private static string IfBlank(this string s, string fallback) =>
        string.IsNullOrWhiteSpace(s) ? fallback : s;

    /// <summary>
    /// Missing keys never throw: each field falls back to an empty string, false, or a fixed
    /// default, so the result is complete enough to serve as the baseline for Diff.
    /// </summary>
    public static LocationDraft FromProfile(JsonObject raw)
    {
        // A missing settings object becomes an empty one so every settings read below takes its
        // default; the nested sections may still be null and the helpers accept that.
        JsonObject s = O(raw, "settings") ?? new JsonObject();
        JsonObject? deliv = O(s, "deliveryConfig");
        JsonObject? appearance = O(s, "webAppearance");
        JsonObject? paysec = O(s, "payments");
        JsonObject? kiosk = O(s, "kiosk");
        JsonObject? telegram = O(s, "telegramShop");

        // Day keys are taken exactly as they appear in the JSON; HoursEnabled is later set from
        // whether any day was read.
        var hours = new Dictionary<string, WorkingDay>();
        if (O(raw, "workingHours") is { } wh)
        {
            foreach (var (day, node) in wh)
            {
                // Entries that are not objects are skipped, so such a day is absent from the
                // draft.
                if (node is not JsonObject d) continue;
                hours[day] = new WorkingDay(
                    Wire.Objects(d["periods"]).Select(p => new WorkingPeriod(
                        S(p, "open").IfBlank("09:00"), S(p, "close").IfBlank("22:00"))).ToList(),
                    B(d, "closed", false));
            }
        }

        // Tip presets become a comma-separated string, for example [5, 12] gives "5, 12"; an empty
        // or missing list yields "10, 15, 20".
        var tipPresets = Wire.StrList(s, "suggestedTipPercentages");
        // Social links and tracking codes are read from top-level keys named in the draft's key
        // lists, and only non-blank ones are kept; service charge falls back to the legacy
        // serviceFeePercent value when serviceCharge is blank.
        return new LocationDraft
        {
            Name = S(raw, "name"),
            DisplayName = S(raw, "displayName"),
            DisplayNameTranslations = Wire.StrMap(raw, "displayNameTranslations"),
            DisplayNameLanguage = string.IsNullOrWhiteSpace(S(raw, "displayNameLanguage")) ? null : S(raw, "displayNameLanguage"),
            PageTitle = S(raw, "pageTitle"),
            PageTitleTranslations = Wire.StrMap(raw, "pageTitleTranslations"),
            DomainName = S(raw, "domainName"),
            Address = S(raw, "address"),
            AddressTranslations = Wire.StrMap(raw, "addressTranslations"),
            Latitude = NumStr(raw, "latitude"),
            Longitude = NumStr(raw, "longitude"),
            Phone = S(raw, "phone"),
            Email = S(raw, "email"),
            SocialLinks = LocationDraft.SocialLinkKeys
                .Where(k => !string.IsNullOrWhiteSpace(S(raw, k))).ToDictionary(k => k, k => S(raw, k)),
            TrackingCodes = LocationDraft.TrackingCodeKeys
                .Where(k => !string.IsNullOrWhiteSpace(S(raw, k))).ToDictionary(k => k, k => S(raw, k)),
            HoursEnabled = hours.Count > 0,
            WorkingHours = hours,
            // Raw id preserved — rows keep their stable ids across edits.
            ScheduleExceptions = Wire.Objects(raw["scheduleExceptions"]).Select(e => new ScheduleException(
                S(e, "id"), S(e, "date"), S(e, "timeFrom"), S(e, "timeTo"), B(e, "isClosed", false))).ToList(),
            HeroImageVersion = Wire.Lng(raw, "heroImageVersion"),
            LogoImageVersion = Wire.Lng(raw, "logoImageVersion"),
            Currency = IfBlank(S(s, "currency"), "GEL"),
            Country = S(s, "country"),
            // The settings mirror wins; the branch column is the fallback.
            Timezone = IfBlank(S(s, "timezone"), S(raw, "timezone")),
            MenuLanguage = IfBlank(S(s, "defaultLanguage"), "ka"),
            PosServiceMode = IfBlank(S(s, "posServiceMode"), "table"),
            ServiceCharge = IfBlank(NumStr(s, "serviceCharge"), NumStr(s, "serviceFeePercent")),
            ServiceChargeType = IfBlank(S(s, "serviceChargeType"), "percentage"),
            TipsEnabled = B(s, "tipsEnabled", false),
            AllowCustomTip = B(s, "allowCustomTip", true),
            TipPresets = string.Join(", ", tipPresets.Count > 0 ? tipPresets : new List<string> { "10", "15", "20" }),
            DineIn = B(s, "dineInEnabled", true),
            Delivery = B(s, "deliveryEnabled", false),
            Pickup = B(s, "pickupEnabled", false),
            Reviews = B(s, "reviewsEnabled", false),
            CallWaiter = B(s, "callWaiterEnabled", false),
            OrderingDisabled = B(s, "orderingDisabled", false),
            DeliveryEta = (I(O(deliv, "delivery"), "etaMinutes") ?? 30).ToString(CultureInfo.InvariantCulture),
            DeliveryScheduled = B(O(deliv, "delivery"), "allowScheduled", false),
            PickupEta = (I(O(deliv, "pickup"), "etaMinutes") ?? 15).ToString(CultureInfo.InvariantCulture),
            PickupScheduled = B(O(deliv, "pickup"), "allowScheduled", false),
            WhatsappEnabled = B(O(deliv, "whatsapp"), "enabled", false),
            WhatsappNumber = S(O(deliv, "whatsapp"), "number"),
            ShowCategoryMenu = B(s, "showCategoryMenu", true),
            ShowPausedItems = B(s, "showPausedItems", false),
            ShowStoplistItems = B(s, "showStoplistItems", true),
            CookiesEnabled = B(s, "cookiesEnabled", true),
            SharePlatformsSelected = Wire.StrList(s, "sharePlatforms"),
            CardLayout = S(s, "cardLayout"),
            BackgroundDisplayMode = S(s, "backgroundDisplayMode"),
            WebAppearance = new WebAppearanceDraft(
                AccentColor: S(appearance, "accentColor"),
                PageBackground: S(appearance, "pageBackground"),
                FontFamily: S(appearance, "fontFamily"),
                CornerStyle: S(appearance, "cornerStyle"),
                WelcomeText: S(appearance, "welcomeText"),
                WelcomeTextTranslations: appearance is null ? null
                    : Wire.StrMap(appearance, "welcomeTextTranslations")),
            // Every provider under payments.providers, not only the known ones.
            Payments = new PaymentsDraft(
                OnlineEnabled: B(paysec, "onlineEnabled", false),
                Providers: O(paysec, "providers") is { } provs
                    ? provs.Where(kv => kv.Value is JsonObject)
                        .ToDictionary(kv => kv.Key, kv => new PaymentProviderState(
                            B((JsonObject)kv.Value!, "enabled", false),
                            IfBlank(S((JsonObject)kv.Value!, "mode"), "test")))
                    : null),
            Kiosk = new KioskDraft(
                Enabled: B(kiosk, "enabled", false),
                RequirePayment: B(kiosk, "requirePayment", false),
                PayAtCounter: B(kiosk, "payAtCounter", true),
                AskName: B(kiosk, "askName", false),
                TipPrompt: B(kiosk, "tipPrompt", false),
                IdleTimeoutSec: I(kiosk, "idleTimeoutSec")?.ToString(CultureInfo.InvariantCulture) ?? "",
                ExitPin: S(kiosk, "exitPin")),
            Telegram = new TelegramShopDraft(
                Enabled: B(telegram, "enabled", false),
                BotToken: S(telegram, "botToken"),
                BotUsername: S(telegram, "botUsername")),
            Marketplace = new MarketplaceDraft(
                Embedding: B(s, "embedding", false),
                SupplierShop: B(s, "supplierShop", false)),
        };
    }

    // -----------------------------------------------------------------
    // draft + edits -> minimal PATCH body
    // -----------------------------------------------------------------

    private static double? ParseDecimal(string s) =>
        double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Integer style allows surrounding whitespace and a leading sign but no decimal point, so
    /// "15.5" or an empty string gives null.
    /// </summary>
    private static int? ParseInt(string s) =>
        int.TryParse(s, System.Globalization.NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Writes a text column only when the trimmed values differ; blank new text is sent as null,
    /// which clears the field.
    /// </summary>
    private static void PutText(JsonObject root, string key, string oldV, string newV)
    {
        // Trimmed comparison means "Main St " against "Main St" emits nothing.
        if (oldV.Trim() == newV.Trim()) return;
        root[key] = string.IsNullOrWhiteSpace(newV) ? null : JsonValue.Create(newV.Trim());
    }

    /// <summary>
    /// Per-language merge of a translation map: returns only changed languages, with null for a
    /// language that was removed or blanked, or null overall when nothing differs.
    /// </summary>
    private static JsonObject? DiffStrMap(IReadOnlyDictionary<string, string> old, IReadOnlyDictionary<string, string> @new)
    {
        // Fast exit when Wire.SameMap reports the maps equal.
        if (Wire.SameMap(old, @new)) return null;
        var o = new JsonObject();
        // Visits the union of both key sets so removed languages are seen as well as added ones.
        foreach (var lang in old.Keys.Concat(@new.Keys).Distinct())
        {
            string ov = old.TryGetValue(lang, out var oldV) ? oldV.Trim() : "";
            string nv = @new.TryGetValue(lang, out var newV) ? newV.Trim() : "";
            // Example: old {en:"Cafe", ru:"Kafe"} and new {en:"Cafe ", de:"Cafe"} yields {ru:null,
            // de:"Cafe"}, and en is skipped after trimming.
            if (ov == nv) continue;
            o[lang] = string.IsNullOrWhiteSpace(nv) ? null : JsonValue.Create(nv);
        }
        // Can still return null when the maps differed only in surrounding whitespace.
        return o.Count > 0 ? o : null;
    }

    /// <summary>Minimal PATCH body for the edited draft relative to the
    /// draft it was decoded from; empty when nothing changed.</summary>
    public static JsonObject Diff(LocationDraft old, LocationDraft @new)
    {
        // Top-level keys go into root; settings keys collect in s, which is attached at the end
        // only if non-empty, so an unedited draft gives {}.
        var root = new JsonObject();
        var s = new JsonObject();

        // Unlike PutText, the name is compared untrimmed and a blank name is sent as an empty
        // string rather than null.
        if (old.Name != @new.Name) root["name"] = @new.Name.Trim();
        PutText(root, "displayName", old.DisplayName, @new.DisplayName);
        if (DiffStrMap(old.DisplayNameTranslations, @new.DisplayNameTranslations) is { } dnt)
            root["displayNameTranslations"] = dnt;
        // A null language is written as JSON null, which clears it on the server.
        if (old.DisplayNameLanguage != @new.DisplayNameLanguage)
            root["displayNameLanguage"] = @new.DisplayNameLanguage;
        PutText(root, "pageTitle", old.PageTitle, @new.PageTitle);
        if (DiffStrMap(old.PageTitleTranslations, @new.PageTitleTranslations) is { } ptt)
            root["pageTitleTranslations"] = ptt;
        // Only a filled domain is ever written: delete is not a supported
        // location transition, so a cleared box must not emit domainName:"".
        if (old.DomainName != @new.DomainName && !string.IsNullOrWhiteSpace(@new.DomainName))
            root["domainName"] = @new.DomainName.Trim().ToUpperInvariant();
        PutText(root, "address", old.Address, @new.Address);
        if (DiffStrMap(old.AddressTranslations, @new.AddressTranslations) is { } at)
            root["addressTranslations"] = at;
        // Coordinates compare as text; ParseDecimal accepts a comma, so "41,7" is sent as 41.7,
        // while blank or unparsable text sends null and clears the value.
        if (old.Latitude != @new.Latitude)
            root["latitude"] = ParseDecimal(@new.Latitude) is { } lat ? JsonValue.Create(lat) : null;
        if (old.Longitude != @new.Longitude)
            root["longitude"] = ParseDecimal(@new.Longitude) is { } lon ? JsonValue.Create(lon) : null;
        PutText(root, "phone", old.Phone, @new.Phone);
        PutText(root, "email", old.Email, @new.Email);
        // Social and tracking entries are flattened back to top-level keys, as FromProfile read
        // them; the values are cloned because a JsonNode already owned by the diff object cannot
        // be given a second parent.
        if (DiffStrMap(old.SocialLinks, @new.SocialLinks) is { } social)
            foreach (var (k, v) in social.ToList()) root[k] = Wire.Clone(v);
        if (DiffStrMap(old.TrackingCodes, @new.TrackingCodes) is { } tracking)
            foreach (var (k, v) in tracking.ToList()) root[k] = Wire.Clone(v);

        // Structural columns — whole-block send.
        if (@new.HoursEnabled && !Wire.SameMap(old.WorkingHours, @new.WorkingHours))
            root["workingHours"] = Hours(@new.WorkingHours);
        // The whole list is sent when anything changed, so deleting a row means leaving it out;
        // rows without a date are dropped, and a new row dated D starting at 10:00 gets id
        // D_10:00.
        if (!old.ScheduleExceptions.SequenceEqual(@new.ScheduleExceptions))
            root["scheduleExceptions"] = Wire.ArrOf(@new.ScheduleExceptions.Where(e => !string.IsNullOrWhiteSpace(e.Date)),
                e => new JsonObject
                {
                    // Keep the draft's persisted id. Brand-new rows have an
                    // empty id, so they get one minted here.
                    ["id"] = string.IsNullOrWhiteSpace(e.Id) ? e.Date + "_" + e.TimeFrom : e.Id,
                    ["date"] = e.Date, ["timeFrom"] = e.TimeFrom, ["timeTo"] = e.TimeTo,
                    ["isClosed"] = e.IsClosed,
                });

        // Branch column and settings mirror are written together.
        if (old.Timezone != @new.Timezone)
        {
            // The top-level column and its settings copy get the same value, and blank text clears
            // both with null.
            root["timezone"] = string.IsNullOrWhiteSpace(@new.Timezone) ? null : JsonValue.Create(@new.Timezone.Trim());
            s["timezone"] = string.IsNullOrWhiteSpace(@new.Timezone) ? null : JsonValue.Create(@new.Timezone.Trim());
        }
        // Currency and country are uppercased on write but compared untrimmed, so changing "gel"
        // to "GEL" still emits "GEL".
        if (old.Currency != @new.Currency) s["currency"] = @new.Currency.Trim().ToUpperInvariant();
        if (old.Country != @new.Country) s["country"] = @new.Country.Trim().ToUpperInvariant();
        if (old.MenuLanguage != @new.MenuLanguage) s["defaultLanguage"] = @new.MenuLanguage;
        if (old.PosServiceMode != @new.PosServiceMode) s["posServiceMode"] = @new.PosServiceMode;
        // Enabled flags follow the value; the legacy serviceFeePercent
        // mirror is kept in step.
        if (old.ServiceCharge != @new.ServiceCharge || old.ServiceChargeType != @new.ServiceChargeType)
        {
            // A parsed value updates the new fields and the legacy ones together; for example "10"
            // sends serviceCharge 10 with enabled true, while "0" sends enabled false. The type is
            // sent only alongside a parsed number.
            if (ParseDecimal(@new.ServiceCharge) is { } v)
            {
                s["serviceCharge"] = v;
                s["serviceChargeType"] = @new.ServiceChargeType;
                s["serviceChargeEnabled"] = v > 0;
                s["serviceFeePercent"] = v;
                s["serviceFeeEnabled"] = v > 0;
            }
            else if (string.IsNullOrWhiteSpace(@new.ServiceCharge))
            {
                // Blank input clears both values and turns off both flags; non-blank text that
                // does not parse emits nothing.
                s["serviceCharge"] = null;
                s["serviceChargeEnabled"] = false;
                s["serviceFeePercent"] = null;
                s["serviceFeeEnabled"] = false;
            }
        }
        if (old.TipsEnabled != @new.TipsEnabled) s["tipsEnabled"] = @new.TipsEnabled;
        if (old.AllowCustomTip != @new.AllowCustomTip) s["allowCustomTip"] = @new.AllowCustomTip;
        // Presets compare as raw text, so "10,15" against "10, 15" counts as a change and the
        // parsed list is sent.
        if (old.TipPresets != @new.TipPresets)
            s["suggestedTipPercentages"] = Wire.ArrOf(ParseTipPresets(@new.TipPresets), i => JsonValue.Create(i));
        if (old.DineIn != @new.DineIn) s["dineInEnabled"] = @new.DineIn;
        if (old.Delivery != @new.Delivery) s["deliveryEnabled"] = @new.Delivery;
        if (old.Pickup != @new.Pickup) s["pickupEnabled"] = @new.Pickup;
        if (old.Reviews != @new.Reviews) s["reviewsEnabled"] = @new.Reviews;
        if (old.CallWaiter != @new.CallWaiter) s["callWaiterEnabled"] = @new.CallWaiter;
        if (old.OrderingDisabled != @new.OrderingDisabled)
            s["orderingDisabled"] = @new.OrderingDisabled;
        if (old.ShowCategoryMenu != @new.ShowCategoryMenu) s["showCategoryMenu"] = @new.ShowCategoryMenu;
        if (old.ShowPausedItems != @new.ShowPausedItems) s["showPausedItems"] = @new.ShowPausedItems;
        if (old.ShowStoplistItems != @new.ShowStoplistItems) s["showStoplistItems"] = @new.ShowStoplistItems;
        if (old.CookiesEnabled != @new.CookiesEnabled) s["cookiesEnabled"] = @new.CookiesEnabled;
        // The comparison is order-sensitive, so reordering platforms sends the whole list.
        if (!old.SharePlatformsSelected.SequenceEqual(@new.SharePlatformsSelected))
            s["sharePlatforms"] = Wire.StrArr(@new.SharePlatformsSelected);
        if (old.CardLayout != @new.CardLayout)
            s["cardLayout"] = string.IsNullOrWhiteSpace(@new.CardLayout) ? null : JsonValue.Create(@new.CardLayout);
        if (old.BackgroundDisplayMode != @new.BackgroundDisplayMode)
            s["backgroundDisplayMode"] = string.IsNullOrWhiteSpace(@new.BackgroundDisplayMode) ? null : JsonValue.Create(@new.BackgroundDisplayMode);
        // Marketplace flags sit directly under settings, matching where FromProfile reads them.
        if (old.Marketplace.Embedding != @new.Marketplace.Embedding)
            s["embedding"] = @new.Marketplace.Embedding;
        if (old.Marketplace.SupplierShop != @new.Marketplace.SupplierShop)
            s["supplierShop"] = @new.Marketplace.SupplierShop;

        // Each nested section differ returns null when unchanged, so only edited sections appear
        // under settings.
        if (DiffDeliveryConfig(old, @new) is { } dc) s["deliveryConfig"] = dc;
        if (DiffWebAppearance(old.WebAppearance, @new.WebAppearance) is { } wa) s["webAppearance"] = wa;
        if (DiffPayments(old.Payments, @new.Payments) is { } pay) s["payments"] = pay;
        if (DiffKiosk(old.Kiosk, @new.Kiosk) is { } ki) s["kiosk"] = ki;
        if (DiffTelegram(old.Telegram, @new.Telegram) is { } tg) s["telegramShop"] = tg;

        // Attaching settings only when non-empty keeps an edit limited to top-level fields from
        // sending an empty settings object.
        if (s.Count > 0) root["settings"] = s;
        return root;
    }

    /// <summary>
    /// Builds the complete working-hours block for every entry in LocationDraft.Weekdays. Diff
    /// calls it only when hours are enabled and changed, so switching hours off sends nothing. A
    /// missing day is written as open 09:00 to 22:00, and a day with no periods gets that single
    /// period while keeping its closed flag. Day keys not in Weekdays are dropped.
    /// </summary>
    private static JsonObject Hours(IReadOnlyDictionary<string, WorkingDay> hours)
    {
        var d = new JsonObject();
        foreach (var day in LocationDraft.Weekdays)
        {
            WorkingDay wd = hours.TryGetValue(day, out var w) ? w
                : new WorkingDay(new[] { new WorkingPeriod("09:00", "22:00") }, false);
            IReadOnlyList<WorkingPeriod> periods = wd.Periods.Count > 0
                ? wd.Periods : new[] { new WorkingPeriod("09:00", "22:00") };
            d[day] = new JsonObject
            {
                ["closed"] = wd.Closed,
                ["periods"] = Wire.ArrOf(periods, p => new JsonObject { ["open"] = p.Open, ["close"] = p.Close }),
            };
        }
        return d;
    }

    /// <summary>
    /// Takes whole drafts because the delivery and pickup enabled flags are the top-level Delivery
    /// and Pickup fields, which are also sent as deliveryEnabled and pickupEnabled. Each sub-block
    /// is sent whole once any of its fields changes.
    /// </summary>
    private static JsonObject? DiffDeliveryConfig(LocationDraft old, LocationDraft @new)
    {
        var o = new JsonObject();
        // An ETA that does not parse as an integer falls back to 30 here, so "abc" is sent as 30.
        if (old.Delivery != @new.Delivery || old.DeliveryScheduled != @new.DeliveryScheduled
            || old.DeliveryEta != @new.DeliveryEta)
            o["delivery"] = new JsonObject
            {
                ["enabled"] = @new.Delivery,
                ["allowScheduled"] = @new.DeliveryScheduled,
                ["etaMinutes"] = ParseInt(@new.DeliveryEta) ?? 30,
            };
        // The pickup ETA falls back to 15, matching FromProfile's default.
        if (old.Pickup != @new.Pickup || old.PickupScheduled != @new.PickupScheduled
            || old.PickupEta != @new.PickupEta)
            o["pickup"] = new JsonObject
            {
                ["enabled"] = @new.Pickup,
                ["allowScheduled"] = @new.PickupScheduled,
                ["etaMinutes"] = ParseInt(@new.PickupEta) ?? 15,
            };
        // The number is compared untrimmed but sent trimmed.
        if (old.WhatsappEnabled != @new.WhatsappEnabled || old.WhatsappNumber != @new.WhatsappNumber)
            o["whatsapp"] = new JsonObject
            {
                ["enabled"] = @new.WhatsappEnabled,
                ["number"] = @new.WhatsappNumber.Trim(),
            };
        return o.Count > 0 ? o : null;
    }

    /// <summary>
    /// Leaf compares untrimmed values and writes trimmed text, or null for blank text, which clears
    /// the field.
    /// </summary>
    private static JsonObject? DiffWebAppearance(WebAppearanceDraft old, WebAppearanceDraft @new)
    {
        var o = new JsonObject();
        void Leaf(string key, string? oldV, string? newV)
        {
            if (oldV != newV)
                o[key] = string.IsNullOrWhiteSpace(newV) ? null : JsonValue.Create(newV.Trim());
        }
        Leaf("accentColor", old.AccentColor, @new.AccentColor);
        Leaf("pageBackground", old.PageBackground, @new.PageBackground);
        Leaf("fontFamily", old.FontFamily, @new.FontFamily);
        Leaf("cornerStyle", old.CornerStyle, @new.CornerStyle);
        Leaf("welcomeText", old.WelcomeText, @new.WelcomeText);
        if (DiffStrMap(old.WelcomeTextTranslations, @new.WelcomeTextTranslations) is { } wtt)
            o["welcomeTextTranslations"] = wtt;
        return o.Count > 0 ? o : null;
    }

    // Emit changes for every provider either draft holds state for.
    private static JsonObject? DiffPayments(PaymentsDraft old, PaymentsDraft @new)
    {
        // Providers are compared with != and each changed provider is sent with both of its
        // fields.
        var o = new JsonObject();
        if (old.OnlineEnabled != @new.OnlineEnabled) o["onlineEnabled"] = @new.OnlineEnabled;
        var providers = new JsonObject();
        foreach (var pid in old.Providers.Keys.Concat(@new.Providers.Keys).Distinct())
        {
            old.Providers.TryGetValue(pid, out var po);
            @new.Providers.TryGetValue(pid, out var pn);
            // A provider present only in the old draft has pn null and is skipped, so no removal
            // is emitted.
            if (po != pn && pn is not null)
                providers[pid] = new JsonObject { ["enabled"] = pn.Enabled, ["mode"] = pn.Mode };
        }
        if (providers.Count > 0) o["providers"] = providers;
        return o.Count > 0 ? o : null;
    }

    /// <summary>
    /// Whole-record equality gives an early exit; otherwise only differing fields are written.
    /// </summary>
    private static JsonObject? DiffKiosk(KioskDraft old, KioskDraft @new)
    {
        if (old == @new) return null;
        var o = new JsonObject();
        if (old.Enabled != @new.Enabled) o["enabled"] = @new.Enabled;
        if (old.RequirePayment != @new.RequirePayment) o["requirePayment"] = @new.RequirePayment;
        if (old.PayAtCounter != @new.PayAtCounter) o["payAtCounter"] = @new.PayAtCounter;
        if (old.AskName != @new.AskName) o["askName"] = @new.AskName;
        if (old.TipPrompt != @new.TipPrompt) o["tipPrompt"] = @new.TipPrompt;
        // An integer timeout such as "90" is sent as 90; blank or non-integer text sends null and
        // clears it.
        if (old.IdleTimeoutSec != @new.IdleTimeoutSec)
            o["idleTimeoutSec"] = ParseInt(@new.IdleTimeoutSec) is { } n ? JsonValue.Create(n) : null;
        // A blank exit PIN is sent as null; otherwise the trimmed text is sent.
        if (old.ExitPin != @new.ExitPin)
            o["exitPin"] = string.IsNullOrWhiteSpace(@new.ExitPin) ? null : JsonValue.Create(@new.ExitPin.Trim());
        return o.Count > 0 ? o : null;
    }

    /// <summary>
    /// Same pattern as DiffKiosk: string fields are trimmed on write, and blank ones are sent as
    /// null.
    /// </summary>
    private static JsonObject? DiffTelegram(TelegramShopDraft old, TelegramShopDraft @new)
    {
        if (old == @new) return null;
        var o = new JsonObject();
        if (old.Enabled != @new.Enabled) o["enabled"] = @new.Enabled;
        if (old.BotToken != @new.BotToken)
            o["botToken"] = string.IsNullOrWhiteSpace(@new.BotToken) ? null : JsonValue.Create(@new.BotToken.Trim());
        if (old.BotUsername != @new.BotUsername)
            o["botUsername"] = string.IsNullOrWhiteSpace(@new.BotUsername) ? null : JsonValue.Create(@new.BotUsername.Trim());
        return o.Count > 0 ? o : null;
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, drops pieces that are not integers in 0 to 100, and
    /// removes repeats while keeping first order; for example "10, 15;15 abc 120" gives [10, 15].
    /// </summary>
    public static IReadOnlyList<int> ParseTipPresets(string csv) =>
        csv.Split(',', ';', ' ')
            .Select(s => ParseInt(s.Trim()))
            .Where(i => i.HasValue && i.Value is >= 0 and <= 100)
            .Select(i => i!.Value).Distinct().ToList();
}
