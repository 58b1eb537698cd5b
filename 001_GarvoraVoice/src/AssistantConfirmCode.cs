/*
 * Checks and expires confirmation codes, turns a valid code into "confirm" or "cancel" command
 * text, and renders JSON values for confirmation cards. CanConfirm needs a valid code, an expiry
 * that ParseInstant can read or no expiry at all, and the writes switch on.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvora.Voice;

public static partial class AssistantConfirmCode
{
    [GeneratedRegex(@"^[A-F0-9]{12}$")]
    private static partial Regex CodeRegex();

    /// <summary>
    /// After trimming, the code must be exactly twelve uppercase hex characters, so lowercase is
    /// rejected.
    /// </summary>
    public static bool IsValid(string? code) =>
        !string.IsNullOrWhiteSpace(code) && CodeRegex().IsMatch(code.Trim());

    public static bool IsExpired(string? expiresAt, DateTimeOffset? now = null)
    {
        // A missing expiry means the code never expires, but an expiry that cannot be parsed
        // counts as expired.
        if (string.IsNullOrWhiteSpace(expiresAt)) return false;
        var exp = ParseInstant(expiresAt);
        if (exp is null) return true;
        return (now ?? DateTimeOffset.UtcNow) >= exp.Value;
    }

    public static bool CanConfirm(
        string? code, string? expiresAt, bool writesEnabled,
        DateTimeOffset? now = null) =>
        writesEnabled && IsValid(code) && !IsExpired(expiresAt, now);

    public static string? ConfirmCommand(string? code) =>
        IsValid(code) ? "confirm " + code!.Trim() : null;

    public static string? CancelCommand(string? code) =>
        IsValid(code) ? "cancel " + code!.Trim() : null;

    public static DateTimeOffset? ParseInstant(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Only instants with an explicit zone are accepted: a trailing Z, or a suffix such as
        // "+02:00", where s[^6] is '+' and s[^3] is ':'.
        if (!s.EndsWith('Z') && !s.EndsWith('z') && !HasOffset(s)) return null;
        if (!DateTimeOffset.TryParse(
                s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            return null;
        return dt;
    }

    static bool HasOffset(string s) =>
        s.Length > 6 && (s[^6] == '+' || s[^6] == '-') && s[^3] == ':';

    public static string FormatValue(JsonElement? value, bool missing, AssistantCardLabels labels)
    {
        if (missing || value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return labels.NotSet;
        // Strings appear without quotes and numbers as their raw JSON text. Arrays show at most
        // their first five elements, and objects show "…".
        return value.Value.ValueKind switch
        {
            JsonValueKind.True => labels.Yes,
            JsonValueKind.False => labels.No,
            JsonValueKind.String => value.Value.GetString() ?? "",
            JsonValueKind.Number => value.Value.GetRawText(),
            JsonValueKind.Array =>
                string.Join(", ", value.Value.EnumerateArray().Take(5)
                    .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())),
            _ => "…",
        };
    }
}
