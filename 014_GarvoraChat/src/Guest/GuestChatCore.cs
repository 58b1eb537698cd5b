namespace Garvora.Chat.Guest;

using System;
using System.Collections.Generic;

/// <summary>Public locations projection (canonical id/name/domain camelCase).</summary>
public sealed record GuestChatLocation(string Id, string Name, string Domain);

/// <summary>Pure message contract: content cap, attachment size cap, image side cap,
/// MIME allow-list.</summary>
public static class GuestChatLimits
{
    public const int ContentMax = 4000;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    public const int MediaMaxBytes = 4 * 1024 * 1024;
    public const int ImageMaxSide = 1600;

    /// <summary>
    /// The ordinal comparer makes matching case-sensitive, so "image/PNG" is not accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> MediaMime = new HashSet<string>(StringComparer.Ordinal)
    {
        "image/jpeg", "image/png", "image/webp", "image/gif", "application/pdf",
    };
}
