using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>The loyalty-claim rules: settings reads, the claim request body and the reject code.</summary>
public static class LoyaltyClaim
{
    /// <summary>Only a JSON <c>true</c> counts.</summary>
    public static bool IsTrue(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The claim window in whole days; a missing or non-positive value is 1.</summary>
    public static int DaysOf(JsonNode? node) =>
        MoneyApi.Num(node) is { } d && double.IsFinite(d) && d >= 1 ? (int)Math.Min(Math.Floor(d), int.MaxValue) : 1;

    /// <summary>The claim request; a blank phone or actor is left out.</summary>
    public static JsonObject RequestBody(string userId, string locationId, string domain, string orderId,
        string? phone, string? actorName)
    {
        var body = new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId, ["domain"] = domain, ["orderId"] = orderId,
        };
        if (!string.IsNullOrWhiteSpace(phone)) body["phone"] = phone.Trim();
        if (!string.IsNullOrWhiteSpace(actorName)) body["by"] = actorName.Trim();
        return body;
    }

    /// <summary>The receipt's footer claim code (QR text, footer line): only for a sale of an order while
    /// claims with QR are on and within the claim window. The order's stored <c>loyaltyClaimKey</c> is
    /// reused; a new key is written first, and a failed write gives no code.</summary>
    public static async Task<(string Qr, string Footer)?> FooterQrAsync(LoyaltyClaimConfig cfg, string type,
        string? orderId, string issuedAt, string folder, string brandDomain, string caption,
        Func<string, CancellationToken, Task<JsonObject>> fetchCanon,
        Func<string, string, CancellationToken, Task<bool>> writeKey, CancellationToken ct = default)
    {
        if (!cfg.Enabled || !cfg.Qr || type != "sale" || string.IsNullOrWhiteSpace(orderId)) return null;
        var canon = await fetchCanon(orderId, ct).ConfigureAwait(false);
        var key = canon?["loyaltyClaimKey"] is JsonValue v && v.TryGetValue<string>(out var k) && !string.IsNullOrWhiteSpace(k) ? k : null;
        if (key is null)
        {
            key = Guid.NewGuid().ToString("N");
            if (!await writeKey(orderId, key, ct).ConfigureAwait(false)) return null;
        }
        var until = DateTimeOffset.TryParse(issuedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at.AddDays(cfg.Days).ToString("yyyy-MM-dd") : "";
        var qr = $"https://{brandDomain}/claim/{Uri.EscapeDataString(folder)}/{Uri.EscapeDataString(orderId)}?key={key}";
        return (qr, until.Length == 0 ? caption : caption + " " + until);
    }

    /// <summary>The server's code when it sent one, else forbidden for 403 and failed otherwise.</summary>
    public static string ErrorOf(int status, string? errorCode) =>
        !string.IsNullOrWhiteSpace(errorCode) ? errorCode : status == 403 ? "forbidden" : "failed";
}
