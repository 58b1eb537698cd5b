namespace Garvora.Courier.Core;

/// <summary>
/// A small subset of the user-profile location envelope.
/// </summary>
public sealed record UserProfileLocation(
    bool? Active,
    string? DomainName,
    string? Name,
    string? Status);
