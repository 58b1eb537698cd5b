/*
 * One inbox page as PushApi.InboxAsync deserializes it; fields missing from the response keep
 * these empty defaults.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Platform.Notifications;

public sealed record InboxPage
{
    public List<InboxEvent> Events { get; init; } = new();
    public string Next { get; init; } = "";
    public string ReadUpTo { get; init; } = "";
}
