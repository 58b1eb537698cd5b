/*
 * Converts social providers and modes to and from their lowercase wire strings; unknown strings
 * give null rather than an exception.
 */
using Garvora.Auth.Net;
using Garvora.Auth.Yc;
using Garvora.Core.Config;

namespace Garvora.Auth.Social;

public static class SocialProviders
{
    public static string Wire(this SocialProvider p) => p.ToString().ToLowerInvariant();

    /// <summary>
    /// The case-insensitive parse is followed by an exact match against Wire(), so only the
    /// lowercase spelling passes and a capitalized name returns null.
    /// </summary>
    public static SocialProvider? Of(string wire) =>
        Enum.TryParse<SocialProvider>(wire, ignoreCase: true, out var p) && p.Wire() == wire ? p : null;

    /// <summary>Режим по значению <c>mode</c>; неизвестное значение — <c>null</c>.</summary>
    public static SocialMode? ModeOf(string wire) => wire switch
    {
        "native" => SocialMode.Native,
        "web" => SocialMode.Web,
        _ => null,
    };
}
