namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Une frappe vue au clavier : le code physique et les modificateurs tenus.
/// </summary>
public readonly record struct KeypadStroke(string Code, bool Ctrl = false, bool Alt = false, bool Shift = false, bool Meta = false) {
    /// <summary>Un modificateur de combo tenu (Shift seul n'en fait pas un).</summary>
    public bool Combo => Ctrl || Alt || Meta;

    /// <summary>
    /// Shift is kept in the trigger, so Shift+A and A are stored as different keys.
    /// </summary>
    public KeypadKey Trigger() => new(Code, Ctrl, Alt, Shift, Meta);
}
