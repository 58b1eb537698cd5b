using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvora.Orders.Kiosk;

namespace Garvora.Pos.Kiosk;

/// Pure kiosk logic extracted from <see cref="PosKiosk"/> for headless testability.
public static class KioskLogic
{
    public const int IdlePromptSec = 15;
    public const int DoneHoldSec = 20;

    public static string OrderTypeChoice(string kioskType) =>
        kioskType == "takeaway" ? "pickup" : "dine-in";

    public static bool IdleApplies(KioskStep step) =>
        step is KioskStep.Menu or KioskStep.Checkout or KioskStep.Paying;

    public static bool IdleExpired(KioskStep step, long lastTouchMs, long nowMs, int timeoutSec)
    {
        if (!IdleApplies(step)) return false;
        // A configured timeout is held to 15–600 seconds, so 5 waits 15 s and 3600 waits 600 s.
        // Idle only counts on the menu, cart and pay steps.
        var t = Math.Clamp(timeoutSec, IdlePromptSec, 600);
        return nowMs - lastTouchMs >= t * 1000L;
    }

    public static bool PinAccepted(string entered, string settingsPin, string localPin)
    {
        var effective = EffectivePin(settingsPin, localPin);
        if (effective is null) return true; // first run: trust-on-first-use (PIN setup)
        // The entered PIN is trimmed and the effective PIN is already trimmed, so stray spaces on
        // either side never cause a mismatch.
        return ConstantTimeEquals(entered.Trim(), effective);
    }

    public static bool NeedsLocalPin(string settingsPin, string localPin) =>
        EffectivePin(settingsPin, localPin) is null;

    public static bool ValidLocalPin(string pin) =>
        KioskPinContract.IsCanonical(pin);

    /// <summary>The shared kiosk PIN: the one from KioskSettings when it is typeable, else
    /// the terminal-local PIN when that is typeable; null when neither is.</summary>
    public static string? EffectivePin(string settingsPin, string localPin)
    {
        // A typeable settings PIN always wins, even when a local PIN is also set.
        if (KioskPinContract.Typeable(settingsPin)) return settingsPin.Trim();
        if (KioskPinContract.Typeable(localPin)) return localPin.Trim();
        return null;
    }
    /// <summary>
    /// Only a non-canonical effective PIN gets the free-text input. No PIN at all still gets the
    /// numeric keypad.
    /// </summary>
    public static KioskPinInput PinInput(string settingsPin, string localPin) =>
        EffectivePin(settingsPin, localPin) is { } p && !KioskPinContract.IsCanonical(p)
            ? KioskPinInput.LegacyText : KioskPinInput.Numeric;

    /// A restrictive keypad alone is not a security boundary under touch events.
    public static string SanitizePinInput(string raw, KioskPinInput mode) => mode == KioskPinInput.Numeric
        ? Take(new string(raw.Where(c => c >= '0' && c <= '9').ToArray()), 8)
        : Take(new string(raw.Where(c => c != '\n' && c != '\r').ToArray()), 64);

    /// Tip computed from the chosen percentage, rounded half-up to a cent.
    public static double TipAmount(double subtotal, int percent)
    {
        if (subtotal <= 0 || percent <= 0) return 0;
        // Works in hundredths, then divides. A subtotal of 12.34 at 15% gives 185.1 + 0.5, floored
        // to 185, so the tip is 1.85. A zero or negative subtotal or percent gives no tip.
        return Math.Floor(subtotal * percent + 0.5) / 100.0;
    }

    /// Preset tip percentages: the location's authored list when present, else a
    /// safe fallback.
    public static readonly IReadOnlyList<int> TipPresetsFallback = [5, 10, 15];
    /// <summary>
    /// Any non-empty location list is used exactly as given. Only an empty list falls back.
    /// </summary>
    public static IReadOnlyList<int> TipPresets(IReadOnlyList<int> locationPresets) =>
        locationPresets.Count > 0 ? locationPresets : TipPresetsFallback;

    /// Display number: the backend's human per-location sequence when present,
    /// else the last 4 uppercase alphanumerics of the id. Documents never show raw GUIDs.
    public static string DisplayNumber(int? orderNumber, string orderId)
    {
        // A zero or negative number falls through to the id.
        if (orderNumber is > 0) return orderNumber.Value.ToString(CultureInfo.InvariantCulture);
        var ch = new string(orderId.Where(char.IsLetterOrDigit).ToArray());
        // Ids of four characters or fewer are kept whole. "ab-12-cd-9f" becomes "ab12cd9f", then
        // "cd9f", then "CD9F".
        var s = ch.Length > 4 ? ch[^4..] : ch;
        return s.ToUpperInvariant();
    }

    private static string Take(string s, int n) => s.Length <= n ? s : s[..n];

    private static bool ConstantTimeEquals(string a, string b)
    {
        // Unequal lengths return at once, so only the character comparison is uniform.
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// Payment methods offered at the pay step, and why card is blocked when it is.
    public static KioskPayOptions PayOptions(KioskSettings s, bool terminalReady, bool shiftOpen, bool online)
    {
        // The first failing check is the one reason reported: settings, then offline, then
        // terminal, then shift.
        KioskCardBlock? block = !s.TerminalPayment ? KioskCardBlock.DisabledInSettings
            : !online ? KioskCardBlock.Offline
            : !terminalReady ? KioskCardBlock.NoTerminal
            : !shiftOpen ? KioskCardBlock.NoShift
            : null;
        var methods = new List<KioskPayMethod>();
        if (block is null) methods.Add(KioskPayMethod.Card);
        // Counter is decided independently of card. When card is blocked and counter is off or
        // payment is required, no method is offered.
        if (s.PayAtCounter && !s.RequirePayment) methods.Add(KioskPayMethod.Counter);
        return new KioskPayOptions(methods, block);
    }

    /// A single configured order type skips the order-type step.
    public static KioskStep StepAfterAttract(KioskSettings s) =>
        s.OrderTypes.Count == 1 ? KioskStep.Menu : KioskStep.OrderType;
}
