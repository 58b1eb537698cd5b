/*
 * Builds the admin web link to the tables editor and classifies business types. Path lowercases
 * the language, cuts it to two characters and falls back to "en". It adds the location query only
 * when the id fits the allowed pattern. Url puts a trimmed base without a trailing slash in front,
 * or returns null when the base is empty.
 */
using System.Text.RegularExpressions;

namespace Garvora.Orders.Hall;

public sealed class FloorPlanReadException(string message) : Exception(message);

public static partial class FloorPlanEditorLink
{
    private static readonly HashSet<string> Verticals = new()
        { "restaurant", "cafe", "bar", "fastfood", "canteen", "hotel" };

    /// <summary>
    /// Allows 1 to 128 letters, digits, dots, underscores, colons or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._:-]{1,128}$")]
    private static partial Regex IdRe();

    /// <summary>Path-only канон: /{lang}/tables[?location=<raw uuid>].</summary>
    public static string Path(string? lang, string? locationId)
    {
        var l = (lang ?? "").Trim().ToLowerInvariant();
        // "English" becomes "en".
        if (l.Length > 2) l = l[..2];
        if (l.Length == 0) l = "en";
        var loc = locationId?.Trim();
        // A missing or non-matching id drops the query instead of failing.
        if (loc is null || !IdRe().IsMatch(loc)) return "/" + l + "/tables";
        return "/" + l + "/tables?location=" + Uri.EscapeDataString(loc);
    }

    public static string? Url(string? adminWebBase, string? lang, string? locationId)
    {
        var b = (adminWebBase ?? "").Trim().TrimEnd('/');
        return b.Length == 0 ? null : b + Path(lang, locationId);
    }

    /// <summary>Ресторан/кафе/бар/фастфуд/столовая/отель — canHallPlanRead.</summary>
    public static bool HasFloorPlan(string? businessType)
    {
        var v = (businessType ?? "").Trim().ToLowerInvariant();
        // A null or blank business type also counts as having a floor plan.
        return v.Length == 0 || Verticals.Contains(v);
    }

    /// <summary>Отель редактирует Номера, не Зал.</summary>
    public static bool IsHotel(string? businessType) =>
        (businessType ?? "").Trim().ToLowerInvariant() == "hotel";
}
