/*
 * Describes one device's push installation and turns it into the JSON body that
 * PushApi.PutInstallationAsync sends. The five required fields are always written, and Platform
 * defaults to PushContract.Platform.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Platform.Notifications;

public sealed record InstallationBody(
    string Surface,
    string Provider,
    string Token,
    string OwnerId,
    string Platform = PushContract.Platform,
    string? AppId = null,
    string? AppVersion = null,
    string? Locale = null,
    IReadOnlyList<string>? LocationIds = null)
{
    /// Null or blank optionals are omitted; app version and locale are clipped
    /// to 64 and 16 characters.
    public string ToJson()
    {
        var json = new JsonObject
        {
            ["surface"] = Surface,
            ["platform"] = Platform,
            ["provider"] = Provider,
            ["token"] = Token,
            ["ownerId"] = OwnerId,
        };
        if (!string.IsNullOrWhiteSpace(AppId)) json["appId"] = AppId;
        if (!string.IsNullOrWhiteSpace(AppVersion)) json["appVersion"] = Take(AppVersion!, 64);
        if (!string.IsNullOrWhiteSpace(Locale)) json["locale"] = Take(Locale!, 16);
        // A null or empty location list writes no key at all, so the field is left out rather than
        // sent as an empty array.
        if (LocationIds is { Count: > 0 }) json["locationIds"] = new JsonArray(LocationIds.Select(l => (JsonNode)l).ToArray());
        return json.ToJsonString();
    }

    /// <summary>
    /// Counts UTF-16 code units, so a 70-character version keeps its first 64 characters and a
    /// 10-character one comes back unchanged.
    /// </summary>
    static string Take(string s, int n) => s.Length <= n ? s : s.Substring(0, n);
}
