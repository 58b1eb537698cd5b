using Garvora.Scan.Classify;

namespace Garvora.Scan.Hid;

/// <summary>
/// Maps Win32 virtual-keys (as delivered by a WPF key hook) to logical <see cref="HidKey"/>s,
/// including the Ctrl/Alt chords scanners use to send ASCII control characters such as GS (0x1D).
/// </summary>
public static class VirtualKeyMap
{
    public const int VkBack = 0x08, VkTab = 0x09, VkReturn = 0x0D, VkShift = 0x10, VkControl = 0x11;
    public const int VkMenu = 0x12, VkCapital = 0x14, VkEscape = 0x1B, VkSpace = 0x20;
    public const int VkPrior = 0x21, VkNext = 0x22, VkEnd = 0x23, VkHome = 0x24;
    public const int VkLeft = 0x25, VkUp = 0x26, VkRight = 0x27, VkDown = 0x28;
    public const int VkInsert = 0x2D, VkDelete = 0x2E;
    public const int VkLWin = 0x5B, VkRWin = 0x5C;
    public const int VkF1 = 0x70;
    public const int VkF24 = 0x87;
    public const int VkNumLock = 0x90;
    public const int VkLShift = 0xA0, VkRShift = 0xA1, VkLControl = 0xA2, VkRControl = 0xA3, VkLMenu = 0xA4, VkRMenu = 0xA5;
    public const int VkOem6 = 0xDD; // ']' under US layout

    private static readonly Dictionary<int, string> Named = new()
    {
        [VkReturn] = "Enter", [VkTab] = "Tab", [VkBack] = "Backspace", [VkEscape] = "Escape",
        [VkPrior] = "PageUp", [VkNext] = "PageDown", [VkEnd] = "End", [VkHome] = "Home",
        [VkLeft] = "ArrowLeft", [VkUp] = "ArrowUp", [VkRight] = "ArrowRight", [VkDown] = "ArrowDown",
        [VkInsert] = "Insert", [VkDelete] = "Delete",
        [VkShift] = "Shift", [VkLShift] = "Shift", [VkRShift] = "Shift",
        [VkControl] = "Control", [VkLControl] = "Control", [VkRControl] = "Control",
        [VkMenu] = "Alt", [VkLMenu] = "Alt", [VkRMenu] = "Alt",
        [VkLWin] = "Meta", [VkRWin] = "Meta", [VkCapital] = "CapsLock", [VkNumLock] = "NumLock",
    };

    /// <summary>Maps a virtual-key plus modifier state to a logical key. Null when unmapped.</summary>
    public static HidKey? FromVirtualKey(int vk, bool ctrl, bool shift, bool alt)
    {
        // Named keys win over the chord checks, so Ctrl+Enter is still reported as Enter.
        if (Named.TryGetValue(vk, out var name))
            return new HidKey(name, null, ctrl, shift, alt);
        // F1 through F24 are contiguous codes; 0x70 gives F1 and 0x87 gives F24.
        if (vk >= VkF1 && vk <= VkF24)
            return new HidKey($"F{vk - VkF1 + 1}", null, ctrl, shift, alt);

        // Ctrl+] is the chord that yields GS (0x1D).
        if (vk == VkOem6 && ctrl)
            return new HidKey("]", "BracketRight", true, shift, alt);

        // Ctrl/Alt chords emit ASCII control chars (0x1D GS, 0x1F, 0x1E, 0x1C, …) that have no
        // key Name. Carry a "VK<hex>" snapshot so assembly/detection still see the chord.
        return ctrl || alt ? new HidKey($"VK{vk:X2}", null, ctrl, shift, alt) : null;
    }

    /// <summary>
    /// Splits literal text into logical keys, one per code point: a surrogate pair stays ONE key
    /// so it isn't mistaken for two characters. GS (0x1D) is kept as a key; other control
    /// characters, DEL and lone surrogates are dropped.
    /// </summary>
    public static IEnumerable<HidKey> FromText(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A high surrogate only joins the next char when it is a low surrogate; otherwise it
            // falls through and is dropped.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                yield return new HidKey(text.Substring(i, 2), null, false, false, false);
                // Skips the low surrogate already included in this key.
                i++;
            }
            else if (c == '\u001D')
            {
                // Checked before the control-character filter, which would otherwise drop 0x1D.
                yield return new HidKey(c.ToString(), null, false, false, false);
            }
            else if (c >= 0x20 && c != 0x7F && !char.IsSurrogate(c))
                yield return new HidKey(c.ToString(), null, false, false, false);
        }
    }
}
