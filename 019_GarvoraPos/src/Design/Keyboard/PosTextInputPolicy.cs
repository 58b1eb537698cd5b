namespace Garvora.Pos.Design.Keyboard;

/// <summary>Среда ввода: касание, системная клавиатура, блокировка рабочего места, киоск ОС.</summary>
public sealed record PosKbEnvironment(bool Touch, bool SystemInstalled, bool WorkstationLocked, bool OsKiosk, bool ForceRegister = false);

/// <summary>
/// Reason is a short code naming the rule that picked the mode.
/// </summary>
public sealed record PosTextInputDecision(PosTextInputMode Mode, string Reason);

/// <summary>
/// Политика экранного ввода для полей режима дизайна: лимиты длины и выбор клавиатуры.
/// </summary>
public static class PosDesignTextInputPolicy
{
    public const double MaxWidth = 1100;

    /// <summary>
    /// Number fields allow 3 characters, labels 16, and every other kind 64.
    /// </summary>
    public static int MaxLength(PosDesignFieldKind kind) => kind switch
    {
        PosDesignFieldKind.Label => 16,
        PosDesignFieldKind.Number => 3,
        _ => 64,
    };

    /// Первая буква заглавная.
    public static bool CapitalStart(PosDesignFieldKind kind) => kind is PosDesignFieldKind.Label or PosDesignFieldKind.ProfileName;

    /// Какую клавиатуру поднять при фокусе на поле.
    public static PosTextInputDecision Decide(PosDesignFieldKind kind, PosFocusTrigger trigger, PosKbEnvironment env)
    {
        // Only touch, a button, or a pointer on a touch screen raises a keyboard. Keyboard focus
        // gets its own reason, separate from other triggers.
        if (!(trigger is PosFocusTrigger.Touch or PosFocusTrigger.Button || (trigger == PosFocusTrigger.Pointer && env.Touch)))
            return new(PosTextInputMode.None, trigger == PosFocusTrigger.Keyboard ? "keyboard-focus" : "no-touch");
        // Number fields get the numpad before any environment check, even on a locked workstation
        // or in an OS kiosk.
        if (kind == PosDesignFieldKind.Number) return new(PosTextInputMode.Numpad, "number");
        // The checks run in this order, and the first match supplies the reason. The system
        // keyboard is chosen only when none of them holds.
        if (env.WorkstationLocked) return new(PosTextInputMode.Register, "workstation-locked");
        if (env.OsKiosk) return new(PosTextInputMode.Register, "os-kiosk");
        if (env.ForceRegister) return new(PosTextInputMode.Register, "forced");
        if (!env.SystemInstalled) return new(PosTextInputMode.Register, "no-system-keyboard");
        return new(PosTextInputMode.System, "system");
    }

    /// Системная клавиатура не поднялась — откат на встроенную.
    public static PosTextInputDecision AfterSystemFailure() => new(PosTextInputMode.Register, "system-failed");

    /// GNOME: включённая экранная клавиатура и имя GNOME в $XDG_CURRENT_DESKTOP.
    public static bool LinuxSystemKeyboard(string? currentDesktop, bool? gnomeScreenKeyboardEnabled)
        => gnomeScreenKeyboardEnabled == true
            && (currentDesktop ?? "").Split(':').Any(d => d.Trim().Equals("GNOME", StringComparison.OrdinalIgnoreCase));

    /// Вывод gsettings: "true"/"false"; иное значение — неизвестно (null).
    public static bool? ParseGsettingsBool(string? output)
        => output?.Trim() switch { "true" => true, "false" => false, _ => null };

    /// Четыре ряда занимают ⅖ окна; высота кнопки — 40..64.
    public static double KeyHeight(double windowHeight) => Math.Clamp(Math.Floor(windowHeight * 0.4 / 4), 40, 64);
}
