namespace Garvora.Business.Notify;

/// <summary>
/// What the layered push notification system produces for delivery to the
/// device: a title, a body, and the id of the thing it points at, tagged with
/// which kind it is, plus an optional admin path. Nothing here knows about push
/// topics or tokens — Garvora.App turns this into a server push; this only names
/// the presentation.
/// </summary>
public sealed record PushNotice(PushKind Kind, string Title, string Body, string? TargetId,
    string? AdminPath = null);
