using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// <b>Which name to show</b> — one rule for names that may have been renamed:
/// while the holder's own data knows the stored name for an id, the current
/// name is shown; the stored name only where it is not one of the known names.
/// </summary>
public static class ShownName
{
    /// <summary>Whether a stored name is one of the known names (current, historical, or base).</summary>
    public static bool IsKnown(string? stored, IEnumerable<string> known)
    {
        // Trimming lets a stored " Tea " match a known "Tea".
        var value = stored?.Trim();
        // A blank stored name never counts as known.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (var name in known)
        {
            // The match is ordinal and case-sensitive after trimming both sides; null names never
            // match.
            if (name?.Trim() == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What to show: the current name when there is one and the stored one is
    /// one of the known names for the same id; otherwise the stored name.
    /// </summary>
    public static string Of(string? stored, string? current, IEnumerable<string> known) =>
        !string.IsNullOrWhiteSpace(current) && IsKnown(stored, known)
            ? current!.Trim()
            : stored!;
}
