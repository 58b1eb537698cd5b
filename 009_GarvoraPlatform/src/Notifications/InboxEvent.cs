namespace Garvora.Platform.Notifications;

/// <summary>
/// Backend-in <c>inbox.list</c>-dən polling ilə çıxan qeyd normallaşmış formada.
/// Bildirişə çevrilməsi <see cref="AppNotification.FromInbox"/>-dadır.
/// </summary>
public sealed record InboxEvent
{
    /// <summary>
    /// Empty by default rather than null; FromInbox writes it into Data as "eventId" as it stands.
    /// </summary>
    public string EventId { get; init; } = "";
    public string Type { get; init; } = "";
    public string CreatedAt { get; init; } = "";

    /// <summary>
    /// Qeydin hansı əhatəyə aid olduğu (<c>inbox.list</c>-in <c>scope</c> sahəsi).
    /// </summary>
    public InboxScope Scope { get; init; } = new();

    /// <summary>
    /// Only the exact string "high" marks the event high priority.
    /// </summary>
    public string Priority { get; init; } = "";

    /// <summary>
    /// Empty means no collapse key.
    /// </summary>
    public string CollapseKey { get; init; } = "";

    public Dictionary<string, string> Data { get; init; } = new();

    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
}
