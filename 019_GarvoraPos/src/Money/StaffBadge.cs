using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>
/// Staff PIN / card badge input: tells a typed PIN from a scanned badge and normalizes the badge text.
/// </summary>
public static partial class StaffBadge
{
    /// <summary>Nizhnyaya granitsa dliny badge.</summary>
    public const int MinLen = 8;
    /// <summary>Verkhnyaya granitsa dliny badge.</summary>
    public const int MaxLen = 64;
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"^[0-9A-Z=^_-]+$")]
    private static partial Regex BadgeChars();
    [GeneratedRegex(@"^\d{4,6}$")]
    private static partial Regex Pin();
    [GeneratedRegex(@"^\d{0,6}$")]
    private static partial Regex PinPrefix();

    /// <summary>
    /// Ubiraet probely, vedushchie <c>%</c>/<c>;</c> i zavershayushchie <c>?</c>, perevodit v verkhnij registr.
    /// Esli dlina ne v 8..64 ili est' nedopustimye simvoly — vozvrashchaet "".
    /// </summary>
    public static string Normalize(string raw)
    {
        // Removes the start and end marks a card reader adds, then upper-cases so the same badge
        // always gives the same value.
        var card = Spaces().Replace(raw ?? "", "")
            .TrimStart('%', ';').TrimEnd('?').ToUpperInvariant();
        // Anything outside 8 to 64 characters, or with a character outside digits, capitals and =
        // ^ _ -, gives an empty string, which Classify treats as no entry.
        if (card is { Length: < MinLen or > MaxLen } || !BadgeChars().IsMatch(card)) return "";
        return card;
    }

    /// <summary>
    /// PIN — 4..6 tsifr; vse ostalnoe — badge cherez <see cref="Normalize"/>. Pustoe ili negodnoe → null.
    /// </summary>
    public static PinPadEntry? Classify(string raw)
    {
        var pin = (raw ?? "").Trim();
        // Four to six digits always count as a PIN before any badge check, so a short all-digit
        // badge can never be matched.
        if (Pin().IsMatch(pin)) return new PinPadEntry(PinPadEntryKind.Pin, pin);
        var card = Normalize(pin);
        return card.Length is 0 ? null : new PinPadEntry(PinPadEntryKind.Badge, card);
    }

    /// <summary>
    /// Tekst dlya polya vvoda: bez probelov; vse, chto ne nachalo PIN, obrezaetsya do 66 simvolov.
    /// </summary>
    public static string InputValue(string raw)
    {
        var card = Spaces().Replace(raw ?? "", "");
        // A string of up to six digits may still be a PIN being typed, so it is left whole.
        if (PinPrefix().IsMatch(card)) return card;  // PIN: ne obrezaem
        // The cap is the badge maximum of 64 plus two characters, leaving room for a leading % or
        // ; and a trailing ? that Normalize strips.
        return card.Length <= MaxLen + 2 ? card : card[..(MaxLen + 2)];
    }

    /// <summary>
    /// Dlinnee 6 simvolov ili soderzhit ne-tsifru — pokhozhe na badge, a ne na PIN.
    /// </summary>
    public static bool LooksLikeBadge(string? raw)
        => raw is { Length: > 6 } || raw?.Any(c => !char.IsAsciiDigit(c)) == true;

    /// <summary>Simvoly, kotorye prinimayutsya pri vvode PIN/badge.</summary>
    public static bool AcceptsKey(char c) => char.IsAsciiLetterOrDigit(c) || "%;?=^_-".Contains(c);
}

/// <summary>
/// Result of <see cref="StaffBadge.Classify"/>: the kind of entry and its normalized value.
/// </summary>
public sealed record PinPadEntry(PinPadEntryKind Kind, string Value)
{
    /// <summary>Value is not shown.</summary>
    public override string ToString() => Kind is PinPadEntryKind.Badge ? "Badge(***)" : $"Pin({Value.Length})";
}
