namespace Garvora.Business.Common;

/// <summary>
/// Maps the stored business type text to BusinessType and to a starting admin mode.
/// </summary>
public static class BusinessTypes
{
    /// <summary>
    /// Parses a stored business type, defaulting to <see cref="BusinessType.Restaurant"/>. Unknown or
    /// missing values fall back rather than failing.
    /// </summary>
    public static BusinessType FromString(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "cafe" => BusinessType.Cafe,
        "bar" => BusinessType.Bar,
        "retail" => BusinessType.Retail,
        "hotel" => BusinessType.Hotel,
        "beauty" => BusinessType.Beauty,
        _ => BusinessType.Restaurant,
    };

    /// <summary>The admin mode a brand-new location of this business type is shaped like — retail starts
    /// in Shop mode, beauty in Salon. Null leaves mode as the owner set it.</summary>
    public static AdminMode? SuggestedMode(string? businessType) => FromString(businessType) switch
    {
        BusinessType.Retail => AdminMode.Shop,
        BusinessType.Beauty => AdminMode.Salon,
        _ => null,
    };
}
