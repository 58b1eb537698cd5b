// Stand-in for the product's own HTTP backend: the brand's public menu CDN, the Yandex Cloud circuit's menu item patch
// and the signup's first venue, over the cloud's menu canon on S3 (the order pipeline stand-in's MenuCanon.cs), at the
// S3 endpoint the stand-in is given (without one the CDN answers 404, the patch 503, and a signup writes nothing).
// GET /{DOMAIN}/{file}.json at the brand's CDN host (cdn.<brand>) answers the venue's menu published in the brand's
// orders bucket. POST /admin/tsd/catalog/item-patch (015's MenuRepository on the Yandex Cloud circuit, CatalogPatch.Body)
// applies the dish change to the caller's canon as a delta signal would and publishes the menus; another owner's
// userId is 403 forbidden, an item the canon lacks 404 not_found.
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.OrderPipeline.Stub;

namespace Garvora.Backend;

public static class CanonEndpoints
{
    private static readonly HttpClient Http = new();

    public static WebApplication MapCanonEndpoints(this WebApplication app, Uri? s3)
    {
        app.MapGet("/{domain}/{file}", async (HttpRequest req, string domain, string file) =>
        {
            if (s3 is null || !file.EndsWith(".json", StringComparison.Ordinal) || !req.Host.Host.StartsWith("cdn.", StringComparison.Ordinal)
                || Brands.ByHost(req.Host.Host) is not { } brand)
                return Results.NotFound();
            using var reply = await Http.GetAsync(new Uri(s3, $"{brand.OrdersBucket}/{Uri.EscapeDataString(domain)}/{Uri.EscapeDataString(file)}"));
            return reply.IsSuccessStatusCode ? Results.Text(await reply.Content.ReadAsStringAsync(), "application/json") : Results.NotFound();
        });
        app.MapPost("/admin/tsd/catalog/item-patch", async (HttpRequest req) =>
        {
            var token = req.Headers.Authorization.ToString();
            if (OrdersMonitorEndpoints.OwnerOf(token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token[7..].Trim() : token) is not { } owner)
                return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body["updates"] is not JsonObject updates
                || body["itemId"]?.GetValue<string>() is not { Length: > 0 } itemId)
                return Error(400, "invalid_request");
            if (body["userId"]?.GetValue<string>() != owner) return Error(403, "forbidden");
            if (s3 is null || Brands.ByHost(req.Host.Host) is not { } brand) return Error(503, "storage_unavailable");
            return await Canon(s3, brand, owner).PatchItemAsync(itemId, updates) is { } refusal
                ? Error(refusal == "item_not_found" ? 404 : 422, refusal == "item_not_found" ? "not_found" : refusal)
                : Results.Json(new JsonObject { ["ok"] = true, ["itemId"] = itemId });
        });
        return app;
    }

    /// <summary>The signup's first venue (its profile from the company's name, country, currency and business type, the
    /// locale's language and the timezone) and the owner's profile listing it, in the brand's data bucket, made on
    /// first use.</summary>
    internal static async Task FirstVenueAsync(Uri? s3, HttpRequest req, string owner, string email, string locationId,
        JsonObject company, string? currency)
    {
        if (s3 is null || BrandOf(req) is not { } brand) return;
        (await Http.PutAsync(new Uri(s3, brand.DataBucket), null)).Dispose();
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        await Canon(s3, brand, owner).FirstVenueAsync(locationId, new JsonObject
        {
            ["id"] = locationId, ["name"] = company["companyName"]?.DeepClone(), ["owner"] = owner, ["status"] = "active", ["active"] = true,
            ["timezone"] = company["timezone"]?.DeepClone(),
            ["settings"] = new JsonObject
            {
                ["publicMenuEnabled"] = true, ["defaultLanguage"] = company["locale"]?.GetValue<string>().Split('-', '_')[0].ToLowerInvariant(),
                ["currency"] = currency, ["country"] = company["country"]?.DeepClone(), ["businessType"] = company["businessType"]?.DeepClone(),
            },
            ["createdAt"] = now, ["updatedAt"] = now,
        }, new JsonObject
        {
            ["email"] = email, ["name"] = company["companyName"]?.DeepClone(), ["businessType"] = company["businessType"]?.DeepClone(),
        });
    }

    /// <summary>The brand a request names (its X-Garvora-Brand header), else the one its host serves.</summary>
    internal static BrandInfo? BrandOf(HttpRequest req) =>
        Brands.ByDomain(req.Headers["X-Garvora-Brand"].ToString()) ?? Brands.ByHost(req.Host.Host);

    internal static OrderPipelineStub Canon(Uri s3, BrandInfo brand, string owner) =>
        new(Http, s3, brand.OrdersBucket, brand.DataBucket, owner);

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
}
