/*
 * Models and parses the /admin/staff/me response. Parse requires a JSON object and counts
 * isEmployee only if it is literal true. A missing role becomes "". locationScope is read only
 * inside an object roleDoc, while locationIds, locationId and roleId are read at the root. IsOwner
 * and RoleKey derive the caller's standing from these fields.
 */
using System.Text.Json;
using System.Linq;

namespace Garvora.Core.Staff;

/// <summary>
/// Ответ <c>GET /admin/staff/me</c>.
/// </summary>
public sealed record StaffMe(
    bool IsEmployee,
    string? Role,
    string? LocationId = null,
    IReadOnlyList<string>? LocationScope = null,
    IReadOnlyList<string>? LocationIds = null,
    string? RoleId = null
)
{
    /// <summary>
    /// Ключ роли: «owner» для владельца, иначе непустой RoleId, иначе Role.
    /// </summary>
    public string RoleKey =>
        IsOwner ? "owner" : (RoleId is { Length: > 0 } id ? id : Role)!;

    /// <summary>
    /// A missing or non-true isEmployee makes the caller an owner, so {"role":"manager"} alone is
    /// treated as owner.
    /// </summary>
    public bool IsOwner => !IsEmployee || Role == "owner";

    public static StaffMe Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("/admin/staff/me: ответ не объект");
        var roleDoc = root.TryGetProperty("roleDoc", out var rd) && rd.ValueKind == JsonValueKind.Object ? rd : (JsonElement?)null;
        var isEmployee = root.TryGetProperty("isEmployee", out var v) && v.ValueKind == JsonValueKind.True;
        return new StaffMe(
            isEmployee,
            Str(root, "role") ?? "",
            Str(root, "locationId"),
            roleDoc is { } d ? Axis(d, "locationScope") : null,
            Axis(root, "locationIds"),
            Str(root, "roleId")
        );
    }

    /// <summary>
    /// A missing, non-array or empty array gives null, which means no limit on that axis. Strings
    /// are trimmed, blanks dropped and case-insensitive duplicates removed, so [" A","a"] gives
    /// ["A"], while [" "] gives an empty list that permits nothing.
    /// </summary>
    private static IReadOnlyList<string>? Axis(JsonElement o, string key) =>
        o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Array && p.GetArrayLength() > 0
            ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim())
                .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : null;

    /// <summary>
    /// An empty string counts as missing; values are not trimmed.
    /// </summary>
    private static string? Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String &&
            (p.GetString() is { Length: > 0 } s)
        ? s : null;
}
