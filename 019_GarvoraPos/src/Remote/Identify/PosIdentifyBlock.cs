namespace Garvora.Pos.Remote.Identify;

/// <summary>
/// The one place that decides when the identify badge may show on the
/// till, and which state the presence frame reports.
/// </summary>
public static class PosIdentifyBlock
{
    /// <summary>Screens during which the badge is held back because a
    /// payment is in progress. Unknown screens do not block.</summary>
    public static readonly IReadOnlySet<string> PaymentScreens = new HashSet<string>(StringComparer.Ordinal)
    {
        "payment", "card-charge", "debt-repay", "gc-sale", "tip-after", "tips-declare",
        "bulk-close", "room-charge", "folio-settle", "school-pay", "bar-preauth",
    };

    /// <summary>
    /// These screens block with reason "pin".
    /// </summary>
    public static readonly IReadOnlySet<string> PinScreens = new HashSet<string>(StringComparer.Ordinal)
    {
        "pin-pad", "staff-credentials", "autonomy-pick", "autonomy-setup",
    };

    public static readonly IReadOnlySet<string> FiscalScreens = new HashSet<string>(StringComparer.Ordinal)
    {
        "fiscal-ops", "fiscal-error", "cash-shift", "shift-change",
    };

    public static readonly IReadOnlySet<string> LockScreens = new HashSet<string>(StringComparer.Ordinal)
    {
        "register-lock", "remote-request", "sign-in", "brand-picker",
        "language-picker", "qr-sign-in", "totp",
    };

    /// <summary>Why the badge may not show for <paramref name="screen"/>
    /// while that screen is on the displayed surface. Null means it
    /// may.</summary>
    public static string Reason(string screen, bool design, bool locked, bool remote)
    {
        // Order matters: design beats locked and remote, and both beat the screen lists. A screen
        // that is null, empty or in no list does not block.
        if (design) return "design";
        // A remote session is reported as "locked", the same reason LockScreens give.
        if (locked || remote) return "locked";
        if (string.IsNullOrEmpty(screen)) return null;
        if (PaymentScreens.Contains(screen)) return "payment";
        if (PinScreens.Contains(screen)) return "pin";
        if (FiscalScreens.Contains(screen)) return "fiscal";
        if (LockScreens.Contains(screen)) return "locked";
        return null;
    }

    /// <summary>The state the presence frame reports, independent of the
    /// per-screen answer above.</summary>
    public static string PresenceState(bool design, bool locked)
    {
        // remote and the screen lists play no part here. A till on a lock screen can still report
        // "sale".
        if (design) return "design";
        if (locked) return "locked";
        return "sale";
    }
}
