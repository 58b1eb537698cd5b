using System;
using System.Text.RegularExpressions;
using Garvora.UI.Strings;
using RecoveryStrings = Garvora.UI.Strings.RecoveryStrings;
using Garvora.Core.Support;

namespace Garvora.Auth.UI;

/// <summary>
/// Turns things that can escape from an auth or registration call into plain
/// words.</summary>
/// <remarks>A constraint name or a raw HTML gateway page never belongs on a
/// clerk or cashier's screen. The single reasons the cloud mints for a session
/// call route through <c>UserFailure</c>. Everything else is scanned for the
/// tell-tales of machine text: snake_case codes, raw product exception strings,
/// URLs, stack traces, or markup. Any of those collapse to
/// <c>RecoveryStrings.Unknown</c> instead of leaking the cloud's internals.</remarks>
public static class UserErrorText
{
    /// <summary>The words owned by <paramref name="failure"/>'s category.</summary>
    public static string For(UserFailure failure) => failure switch
    {
        UserFailure.Network => RecoveryStrings.Network,
        UserFailure.Session => RecoveryStrings.Session,
        UserFailure.Denied => RecoveryStrings.Denied,
        UserFailure.NotFound => RecoveryStrings.NotFound,
        UserFailure.Conflict => RecoveryStrings.Conflict,
        UserFailure.Invalid => RecoveryStrings.Invalid,
        UserFailure.Busy => RecoveryStrings.Busy,
        UserFailure.Service => RecoveryStrings.Service,
        UserFailure.Journal => RecoveryStrings.Journal,
        UserFailure.File => RecoveryStrings.FileSave,
        _ => RecoveryStrings.Unknown,
    };

    /// <summary>Words for any exception that could escape from this UI.</summary>
    public static string Text(Exception error) => For(UserFailures.Classify(error));

    /// <summary>
    /// Words for a sanitized failure reason string as returned by the shared
    /// session and registration runners. Single values are produced by the
    /// cloud client; multi-line values are validation summaries built from
    /// already-displayable field errors.
    /// </summary>
    public static string? Reason(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            // Null means there is no reason to show, so Failed returns the prefix alone.
            return null;
        }

        // Trimming lets surrounding whitespace or a trailing newline still hit the exact matches
        // below and the leading "{" or "<" checks.
        var value = error.Trim();
        // A name that parses as a UserFailure is mapped here, before the literal codes below get a
        // chance.
        if (UserFailures.TryParseName(value, out var failure))
        {
            return For(failure);
        }

        // Stable reason codes must not leak to a person.
        if (value == "journal_write_failed" || value == "journal_full")
        {
            return For(UserFailure.Journal);
        }

        // These comparisons are ordinal and case-sensitive, so "Offline" does not match here.
        if (value == "offline"
            || value == "network_error"
            || value == "no_network")
        {
            return For(UserFailure.Network);
        }

        if (value == "forbidden" || value == "access_denied")
        {
            return For(UserFailure.Denied);
        }

        if (value == "not_signed_in"
            || value == "unauthorized"
            || value == "no_credentials")
        {
            return For(UserFailure.Session);
        }

        // The pattern needs at least one underscore, so "rate_limited" collapses to Unknown while
        // a sentence with spaces or capitals is shown as the cloud sent it.
        return LooksTechnical(value) ? RecoveryStrings.Unknown : value;
    }

    /// <summary>Composes the local status prefix with a user-safe reason.</summary>
    public static string Failed(string prefix, string? error)
    {
        var reason = Reason(error);
        // For example, prefix "Sign-in failed" with "forbidden" gives "Sign-in failed: " plus the
        // Denied text; an empty reason leaves no dangling colon.
        return reason is null ? prefix : prefix + ": " + reason;
    }

    /// <summary>True for the tell-tales of machine text: snake_case codes,
    /// raw product exception strings, URLs, stack traces, or markup — none
    /// of which belong on a clerk or cashier's screen. Real sentences don't
    /// match these patterns.</summary>
    public static bool LooksTechnical(string text) =>
        Regex.IsMatch(text, "^[a-z0-9]+(_[a-z0-9]+)+$")
        || text.Contains("HTTP ", StringComparison.Ordinal)
        || text.Contains("://", StringComparison.Ordinal)
        || text.Contains("Exception", StringComparison.Ordinal)
        || (text.Contains(" at ", StringComparison.Ordinal)
            && text.Contains("()", StringComparison.Ordinal))
        || text.StartsWith("{", StringComparison.Ordinal)
        || text.StartsWith("<", StringComparison.Ordinal);
}
