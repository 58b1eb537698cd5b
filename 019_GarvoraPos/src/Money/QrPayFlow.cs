using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

/// <summary>Helpers for the QR payment flow. <see cref="Providers"/> reads the PSP status snapshot
/// and returns the ids of the connected providers, in ordinal order. A configured but unconnected
/// provider is left out.</summary>
public static class QrPayFlow
{
    public static IReadOnlyList<string> Providers(bool? onlinePaymentEnabled, JsonObject? statusResponse)
    {
        // Null and false both mean online payment is off, so no provider is listed.
        if (onlinePaymentEnabled != true) return [];
        // The status surface is the snapshot itself or its {"providers":{…}} wrapper.
        if ((statusResponse?["providers"] ?? statusResponse) is not JsonObject all) return [];
        var connected = new List<string>(all.Count);
        // Only a JSON boolean true counts as connected; a missing flag, the string "true" or a
        // non-object entry is skipped.
        foreach (var (id, node) in all)
            if (node is JsonObject p && p["connected"] is JsonValue v
                && v.TryGetValue<bool>(out bool on) && on)
                connected.Add(id);
        // Sorting makes the result independent of the property order in the snapshot.
        connected.Sort(StringComparer.Ordinal);
        return connected;
    }

    /// <summary>THE one YooKassa fiscal-mode reader. A provider-receipt account carries its own fiscal
    /// line, and showing or printing a second one just double-fiscalises. Missing mode is the merchant
    /// default (PSP off the bill), so no other call site guesses.</summary>
    public static bool YookassaProviderReceipt(JsonObject? statusResponse)
    {
        // Unwraps the snapshot the same way as Providers, so both accept either shape.
        var root = statusResponse?["providers"] ?? statusResponse;
        return root?["yookassa"]?["fiscal"]?["mode"] is JsonValue mode
            && mode.TryGetValue<string>(out string? value) && value == "provider-receipt";
    }

    /// <summary>The storefront URL of a location, derived from its domain and the brand domain:
    /// <c>https://&lt;domain&gt;.&lt;brand&gt;/&lt;lang&gt;</c>. In a demo zone, for a
    /// <see cref="DemoZoneLive">seeded brand</see> and a <see cref="DemoZoneLabel">valid label</see>,
    /// the host is <c>&lt;domain&gt;.demo.&lt;brand&gt;</c>. The language is the first part of the
    /// locale, <c>en</c> when none is given.</summary>
    public static string Storefront(string? locationDomain, string? brandDomain, string? locale,
        bool inDemoZone = false)
    {
        // "en-US" and "pt_BR" give "en" and "pt"; a null, empty or blank locale leaves an empty
        // string here.
        string lang = (locale ?? "").Trim().Split('-','_')[0].ToLowerInvariant();
        if (lang.Length == 0) lang = "en";   // default menu language
        var domain = (locationDomain ?? "").Trim().ToLowerInvariant();
        var brand = (brandDomain ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        var sub = inDemoZone && DemoZoneLive(brand) && DemoZoneLabel(domain) ? domain + ".demo." + brand : domain + "." + brand;
        return "https://" + sub + "/" + lang;
    }

    /// <summary>Brands with the <c>demoZone</c> feature in the brand configuration.</summary>
    public static IReadOnlySet<string> DemoZoneBrands { get; } =
        Garvora.Core.Config.Brands.WithFeature("demoZone").Select(b => b.Domain).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// One leading letter or digit plus 1 to 62 more characters, so a one-character domain never
    /// gets a demo host.
    /// </summary>
    private const string DemoZoneLabelPattern = @"^[a-z0-9][a-z0-9-]{1,62}$";
    private static readonly HashSet<string> DemoZoneReserved = new(StringComparer.Ordinal)
        { "admin", "api", "cdn", "i", "o", "c", "www", "app", "notify", "bounce",
          "tadmin", "tclient", "tv", "id", "work", "ws", "auth", "login", "sso", "cognito", "crm" };

    /// <summary>True only when the brand has a demo zone — see <see cref="DemoZoneBrands"/>.</summary>
    public static bool DemoZoneLive(string? brandDomain) =>
        DemoZoneBrands.Contains((brandDomain ?? "").Trim().ToLowerInvariant());

    /// <summary>A single DNS label of 2 to 63 lowercase letters, digits or hyphens, not starting
    /// with a hyphen, that is not a reserved name.</summary>
    private static bool DemoZoneLabel(string slug) =>
        System.Text.RegularExpressions.Regex.IsMatch(slug, DemoZoneLabelPattern) && !DemoZoneReserved.Contains(slug);

    /// <summary>True when the storefront profile is marked <c>noindex</c>, at the top level or
    /// inside <c>seo</c>.</summary>
    public static bool IsDemoZoneProfile(JsonObject? profile) =>
        True(profile?["noindex"]) || (profile?["seo"] as JsonObject is {} seo && True(seo["noindex"]));

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" does not.
    /// </summary>
    private static bool True(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    public static bool ClosedStatus(string? status)
    {
        // Case and surrounding spaces are ignored, and a null status is treated as open.
        var current = (status ?? "").Trim().ToLowerInvariant();
        return current is "paid" or "completed" or "cancelled" or "superseded" or "refunded";
    }

    /// <summary>Booked, unpaid, open, with a charge to take — the only state the money dialog means.</summary>
    public static bool MoneyDue(Controller.TakingUi t) =>
        t.TargetOrder is { } o && o.TotalAmount > 0
        && !string.Equals(o.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)
        && !ClosedStatus(o.Status);

    /// <summary>An app-made, never-yet-sent bill: Book would CREATE it, not answer for it.</summary>
    public static bool UnsentNew(Controller.TakingUi t) =>
        t.TargetOrder is not null && t.DraftMode && t.Lines.Count > 0;

    /// <summary>One snapshot of a bill for the QR flow: the amount due and the online payment
    /// taken since the session opened, both in minor units, the resulting QR phase, and whether
    /// the bill is already closed.</summary>
    public sealed record View(long DueMinor, long OnlineSinceOpenMinor,
        QrPayPhase Phase, bool ClosedElsewhere);

    /// <summary>The view of one loaded bill. <paramref name="knownIds"/> are the ids of the online
    /// payments already known when the session opened.</summary>
    public static View Of(OrderFile file, string currency, IEnumerable<string> knownIds,
        string? status)
    {
        var quote = PayCalc.Quote(file, currency, null, 0, 0);
        // Quote.Due is in major units, so 12.34 becomes 1234 minor units. An overpaid bill's
        // negative due is clamped to 0.
        long due = Math.Max(0, BillMoney.RoundLong(quote.Due * 100.0));
        long since = QrPay.SumMinor(QrPay.NewOnlineParts(
            file.PosPayment?.Partials, knownIds));
        // A remainder of one minor unit or less counts as nothing owed when choosing the phase, so
        // a rounding cent cannot hold the QR flow open; DueMinor still reports it unchanged.
        var phase = QrPay.Phase(due <= 1L ? 0L : due, since);
        // A passed status takes precedence over the file's own status, which is used only when the
        // passed status is null.
        return new View(due, since, phase, ClosedStatus(status ?? file.Status));
    }
}
