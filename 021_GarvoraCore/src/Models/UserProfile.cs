/*
 * Records for a user's profile, the locations it lists, and a single location's own profile, all
 * deriving from WireModel; a location profile can carry optional settings, translations and a
 * timezone.
 */
using System.Collections.Generic;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

public sealed record UserProfile : WireModel
{
    public required Dictionary<string, UserProfileLocation> Locations { get; set; }
    public required string Email { get; set; }
    public required string Name { get; set; }
}

public sealed record UserProfileLocation : WireModel
{
    /// <summary>
    /// Required yet nullable, so every initializer must set it, even if only to null.
    /// </summary>
    public required bool? Active { get; set; }
    public string? DomainName { get; set; }
    public required string Name { get; set; }
    public required string? Status { get; set; }
}

public sealed record LocationProfile : WireModel
{
    public required string Id { get; set; }
    public string? Name { get; set; }
    public string? DomainName { get; set; }
    public Dictionary<string, string>? DisplayNameTranslations { get; set; }
    public string? Timezone { get; set; }

    public LocationSettings? Settings { get; set; }
}
