namespace Garvora.Pos.Kiosk;

/// The cashier PIN lifecycle, stated once for every surface that
/// reads one: what a PIN IS. Canonical PINs are 4–8 ASCII digits.
/// Values already written by an older client are tolerated but
/// marked Legacy, a blank is "no pinned cashier", and anything that
/// cannot be typed at the numpad (control characters, longer than
/// the legacy input cap) is Untypeable — never laundered through a
/// claim flow the cashier cannot reproduce.
public static class KioskPinContract
{
    /// The canonical minimum, in digits.
    public const int MinDigits = 4;

    /// The canonical maximum, in digits; <see cref="Kind"/>
    /// still reads legacy stored PINs up to
    /// <see cref="LegacyMaxInput"/>, marked non-canonical.
    public const int MaxDigits = 8;

    /// Anything a stored, pasted or formerly numpad-entered PIN can
    /// be judged against, canonical or not.
    public const int LegacyMaxInput = 64;

    /// Trimmed ASCII digits between the caps — the ONE definition
    /// of what a PIN canonically is, so padding never reads as a
    /// different PIN.
    public static bool IsCanonical(string? pin)
    {
        if (pin is null) return false;
        // Padding is ignored, so " 1234 " is canonical and equals "1234".
        var p = pin.Trim();
        // Only '0' to '9' count. Other Unicode digits would pass char.IsDigit but not this check.
        return p.Length >= MinDigits && p.Length <= MaxDigits
            && p.All(c => c >= '0' && c <= '9');
    }

    /// Canonical, legacy, blank or untypeable — for a stored PIN.
    public static KioskPinKind Kind(string? pin)
    {
        // Null, empty and whitespace all mean no pinned cashier.
        var p = pin?.Trim() ?? "";
        if (p.Length == 0) return KioskPinKind.None;
        if (IsCanonical(p)) return KioskPinKind.Canonical;
        // Anything else non-blank, up to 64 characters with no control characters, is Legacy. For
        // example, "123" or "12a4".
        return p.Length > LegacyMaxInput || p.Any(char.IsControl)
            ? KioskPinKind.Untypeable : KioskPinKind.Legacy;
    }

    /// Can a cashier TYPE this PIN at the numpad — canonical, or a
    /// legacy one short enough to retype?
    public static bool Typeable(string? pin) =>
        Kind(pin) is KioskPinKind.Canonical or KioskPinKind.Legacy;
}
