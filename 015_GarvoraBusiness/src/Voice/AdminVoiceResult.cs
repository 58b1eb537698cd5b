/*
 * Present turns a command's preview, or else its mutation receipt, into a localized plain-text
 * Answer with one item per line. Labels come from the table for the locale's language part,
 * falling back to "en". A preview takes precedence over a receipt, and a command with neither is
 * returned unchanged. Confirm, cancel and status phrases are offered only for codes of exactly 12
 * uppercase hex characters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garvora.Voice;

namespace Garvora.Business.Voice;

public static partial class AdminVoiceResult
{
    [GeneratedRegex("^[A-F0-9]{12}$")]
    private static partial Regex ConfirmCode();
    public static bool ShouldRefresh(VoiceMutationReceipt receipt) =>
        receipt.State is "applied" or "submitted";

    /// <summary>
    /// Returns null for any other code, which suppresses the confirm, cancel and status lines
    /// below.
    /// </summary>
    public static string? ConfirmationText(string code) => ConfirmCode().IsMatch(code) ? "подтверждаю " + code : null;

public static VoiceCommand Present(VoiceCommand command, string locale, DateTimeOffset? now = null)
{
    // "ru-RU" becomes "ru"; a language without a table gets the English labels.
    var language = locale.Split('-')[0];
    var labels = AdminVoiceResultLabels.All.GetValueOrDefault(language) ?? AdminVoiceResultLabels.All["en"];
    var preview = command.Preview;
    var receipt = command.MutationReceipt;
    if (preview == null && receipt == null) return command;
    var sb = new StringBuilder();
    // A missing key falls back to the "unknown" label, which every table needs or the indexer
    // throws.
    string T(string key) => labels.TryGetValue(key, out var v) ? v : labels["unknown"];
    // Numbers keep their raw JSON text, so 12.50 prints as "12.50"; objects and arrays print as an
    // ellipsis.
    string Value(JsonElement? value) => value?.ValueKind switch
    {
        null or JsonValueKind.Undefined or JsonValueKind.Null => T("missing"),
        JsonValueKind.String => value.Value.GetString() ?? "",
        JsonValueKind.Number => value.Value.GetRawText(),
        JsonValueKind.True => T("yes"),
        JsonValueKind.False => T("no"),
        _ => "…"
    };
    void Line(string x) => sb.Append(x).Append('\n');
    if (preview != null)
    {
        Line(T("preview"));
        if (!preview.WritesEnabled) Line(T("writesOff"));
        foreach (var c in preview.Changes)
        {
            // "settings.timezone" looks up "field.timezone"; an unlabelled field gets the generic
            // setting label.
            var field = labels.TryGetValue("field." + RemovePrefix(c.Field, "settings."), out var f) ? f : T("setting");
            Line($"{field} · {(c.BeforeMissing ? T("missing") : Value(c.Before))} → {Value(c.After)}");
        }
        Line(T("changes") + ": " + preview.TotalChanges.ToString(CultureInfo.InvariantCulture));
        if (preview.Truncated) Line(T("truncated"));
        Line(T("code") + ": " + preview.ConfirmCode);
        var expires = ParseInstant(preview.ExpiresAt);
        // An unparseable or zone-less ExpiresAt counts as expired, and so does the exact expiry
        // instant; the now parameter lets callers fix the clock.
        if (expires == null || (now ?? DateTimeOffset.UtcNow) >= expires) Line(T("expired"));
        else
        {
            Line(T("expiresIn") + ": " + preview.ExpiresAt);
            var phrase = ConfirmationText(preview.ConfirmCode);
            if (phrase != null) Line(T("confirm") + ": " + phrase);
        }
        // Unlike the confirm line, cancel and status are shown even after expiry.
        if (ConfirmationText(preview.ConfirmCode) != null)
        {
            Line(T("cancel") + ": отмена " + preview.ConfirmCode);
            Line(T("status") + ": статус " + preview.ConfirmCode);
        }
    }
    else if (receipt != null)
    {
        Line(T("state." + receipt.State));
        Line(T("code") + ": " + receipt.Id);
        Line(T("changes") + ": " + receipt.Changed.ToString(CultureInfo.InvariantCulture));
        if (command.AccountStatus == "writes_disabled") Line(T("writesOff"));
    }
    // Trim drops the final newline added by Line.
    return command with { Answer = sb.ToString().Trim() };
}

private static string RemovePrefix(string s, string prefix) =>
    s.StartsWith(prefix, StringComparison.Ordinal) ? s[prefix.Length..] : s;

/// <summary>
/// Only timestamps ending in Z/z or an ±hh:mm offset are accepted, so a time without a zone is
/// rejected rather than read as local.
/// </summary>
private static DateTimeOffset? ParseInstant(string? s) =>
    string.IsNullOrWhiteSpace(s) ||
    ((!s.EndsWith('Z') && !s.EndsWith('z') && !HasOffset(s)) ||
     !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var value))
        ? null
        : value;

/// <summary>
/// Matches a suffix such as "+03:00": sign six characters from the end, colon three from the end.
/// </summary>
private static bool HasOffset(string s) => s.Length > 6 && (s[^6] is '+' or '-') && s[^3] == ':';
}
