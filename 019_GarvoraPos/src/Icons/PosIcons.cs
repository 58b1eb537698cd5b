namespace Garvora.Pos.Icons;

/// <summary>The icon registry: which authored names stand for a <see cref="PosIconName"/>.</summary>
public static class PosIcons
{
    /// <summary>
    /// An authored icon name: the kebab-case icon name (<c>arrow-left-right</c>, <c>building-2</c>) or the
    /// member's own name, in any case. Numbers and unknown names are no icon.
    /// </summary>
    public static bool TryParse(string? name, out PosIconName icon)
    {
        icon = default;
        var key = name?.Replace("-", "", StringComparison.Ordinal);
        return !string.IsNullOrEmpty(key) && char.IsAsciiLetter(key[0])
            && Enum.TryParse(key, ignoreCase: true, out icon) && Enum.IsDefined(icon);
    }
}
