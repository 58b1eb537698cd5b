using System.Globalization;
using Garvora.Core.Net;

namespace Garvora.Auth.Account;

/// <summary>Recent-login ("auth_time") checks for account deletion: deleting an
/// account demands a fresh login, reauthenticated only when it is older than
/// MaxAgeSeconds, to stop a walk-up from erasing the account.</summary>
public static class RecentAuth
{
    /// <summary>How old an authentication may be to still count as recent enough
    /// to delete the account.</summary>
    public const long MaxAgeSeconds = 5 * 60;

    /// <summary>Clock-skew allowance for a recent auth_time, seconds.</summary>
    public const long MarginSeconds = 60;

    /// <summary>The token's "auth_time" claim in epoch seconds, or null when
    /// absent or unreadable.</summary>
    public static long? AuthTime(string idToken)
    {
        // Cognito writes auth_time as a number, which Jwt.Claim (strings only) does not read.
        string? sec = Jwt.Claims(idToken)?["auth_time"] is System.Text.Json.Nodes.JsonValue v ? v.ToString() : null;
        if (sec is null)
        {
            return null;
        }
        if (long.TryParse(sec, out long a))
        {
            return a;
        }
        // The epoch may also come as a fractional number.
        return double.TryParse(sec, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            ? (long)d
            : null;
    }

    /// <summary>Whether the token's authentication is within the window: not
    /// older than <see cref="MaxAgeSeconds"/> less <see cref="MarginSeconds"/>,
    /// and not more than <see cref="MarginSeconds"/> ahead of
    /// <paramref name="nowSec"/>, for clock skew. A missing or unreadable
    /// "auth_time" is not fresh.</summary>
    public static bool IsFresh(string idToken, long nowSec)
    {
        // A token without an auth_time is not fresh (fail-closed); an auth_time
        // too far in the future, or too old, is not either.
        if (AuthTime(idToken) is not { } auth)
        {
            return false;
        }
        // The age is negative when auth_time is ahead of this clock.
        long age = nowSec - auth;
        // With MaxAgeSeconds 300 and MarginSeconds 60, ages from -60 to 240 pass. A login 240
        // seconds old is fresh; one 241 seconds old is not.
        return age >= -MarginSeconds && age <= MaxAgeSeconds - MarginSeconds;
    }

    /// <summary>The account id (the "sub" claim), to check a renewed token is for
    /// the same account before deletion.</summary>
    public static string? Sub(string idToken) => Jwt.Claim(idToken, "sub");
}
