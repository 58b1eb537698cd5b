/*
 * Holds the guest inbox payload: conversations keyed by string id, an update timestamp and a media
 * base URL, each defaulting to empty.
 */
using System.Collections.Generic;

namespace Garvora.Chat.Guest;

/// <summary>Top-level <c>GET /inbox</c> response.</summary>
public sealed record GuestInboxResponse
{
    public IReadOnlyDictionary<string, GuestInboxEntry> Conversations { get; init; } =
        new Dictionary<string, GuestInboxEntry>();

    public string UpdatedAt { get; init; } = "";
    public string MediaBaseUrl { get; init; } = "";
}
