/*
 * Holds the location and entity that a polled inbox record belongs to.
 */
namespace Garvora.Platform.Notifications;

/// <summary>
/// Backend-in <c>InboxEventPayload.scope</c>-u.
/// </summary>
public sealed record InboxScope
{
    public string LocationId { get; init; } = "";

    public string Entity { get; init; } = "";
}
