using System.Text.Json;

namespace Garvora.Core.Staff;

/// <summary>
/// The parsed <c>GET /admin/staff/me</c> envelope: which locations a session may see. Either axis
/// (<see cref="LocationScope"/>, <see cref="LocationIds"/>) is the list of ids that axis permits;
/// <c>null</c> means the axis puts no limit.
/// </summary>
/// <remarks>
/// This type decides nothing. <see cref="StaffLocations.Allowed"/> intersects the person's axis
/// (<see cref="LocationIds"/>) with the owner's axis (<see cref="LocationScope"/>).
/// </remarks>
public sealed record StaffMe(
    bool IsEmployee,
    string Role,
    string? LocationId = null,
    IReadOnlyList<string>? LocationScope = null,
    IReadOnlyList<string>? LocationIds = null)
{
    /// <summary>An owner gets the whole account. Only an employee row can narrow.</summary>
    public bool IsOwner => !IsEmployee || Role == "owner";

    /// <summary>Parse <c>/admin/staff/me</c>'s envelope.</summary>
    /// <exception cref="JsonException">The body is not a JSON object.</exception>
    public static StaffMe Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // A body that parses as JSON but is an array, string or number is rejected here rather
        // than read as an employee with no limits.
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("/admin/staff/me: ответ не объект");
        // A roleDoc that is missing or not an object leaves LocationScope null, so the owner's
        // axis adds no constraint.
        JsonElement? roleDoc = root.TryGetProperty("roleDoc", out JsonElement roleElement)
                         && roleElement.ValueKind == JsonValueKind.Object ? roleElement : (JsonElement?)null;
        // Only a literal JSON true makes IsEmployee true; a missing, false, string or numeric
        // value reads as not an employee, which IsOwner then treats as owner.
        return new StaffMe(
            root.TryGetProperty("isEmployee", out JsonElement isEmployee) && isEmployee.ValueKind == JsonValueKind.True,
            Str(root, "role") ?? "",
            Str(root, "locationId"),
            roleDoc.HasValue ? Axis(roleDoc.Value, "locationScope") : null,
            Axis(root, "locationIds"));
    }

    /// <summary>
    /// An axis' ids: <c>null</c> for an absent or non-array value (no constraint), otherwise every
    /// non-blank string entry, trimmed and without case-insensitive duplicates.
    /// </summary>
    /// <remarks>
    /// An array that is present but empty is read as "nothing allowed", never as "no constraint".
    /// </remarks>
    private static IReadOnlyList<string>? Axis(JsonElement o, string key)
    {
        // Absence and a wrong type both mean "no constraint", while an array of only blank or
        // non-string entries becomes an empty list, meaning nothing allowed.
        if (!o.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
            return null;
        // Example: [" A1 ", "a1", "", 7, "B2"] yields ["A1", "B2"], keeping the first spelling of
        // each id.
        return v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary><c>o[key]</c> as a string, or <c>null</c> when absent or empty.</summary>
    private static string? Str(JsonElement o, string key)
        => o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
           && v.GetString() is { Length: > 0 } s ? s : null;
}
