/*
 * Immutable record describing one location; omitted optional fields take defaults, such as
 * Currency "GEL".
 */
namespace Garvora.Business.Locations;

public sealed record LocationInfo(
    string Id,
    string DisplayName,
    string S3Prefix,
    string Currency = "GEL",
    string? Timezone = null,
    bool Active = true,
    string? DomainName = null,
    string? BusinessType = null
);
