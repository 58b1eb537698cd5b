using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Voiture les touches clavier AYANT un code physique sous un code clavier HID
/// de référence (norme de code physique type USB HID) - les macroclavier PC
/// destinés au POS émettent en général ces codes (choix utilisateur : codes
/// inclassables explicitement rejetés).
/// </summary>
public static class PosKeypadCodes {
    // nommées : codes physiques triviaux (norme physiquement constante) + les
    // codes indéfinis du .NET que les macroclavier envoient réellement.
    private static readonly Dictionary<string, string> Named = new(StringComparer.Ordinal) {
        ["Enter"] = "Enter",
        ["Return"] = "Enter",
        ["Space"] = "Space",
        ["Tab"] = "Tab",
        ["Escape"] = "Escape",
        ["Back"] = "Backspace",
        ["Delete"] = "Delete",
        ["Insert"] = "Insert",
        ["Home"] = "Home",
        ["End"] = "End",
        ["PageUp"] = "PageUp",
        ["Prior"] = "PageUp",          //  ← OEM / indéfini : macros PageUp
        ["PageDown"] = "PageDown",
        ["Next"] = "PageDown",          //  ← OEM / indéfini : macros PageDown
        ["Left"] = "ArrowLeft",
        ["Up"] = "ArrowUp",
        ["Right"] = "ArrowRight",
        ["Down"] = "ArrowDown",
        ["Add"] = "NumpadAdd",
        ["Subtract"] = "NumpadSubtract",
        ["Multiply"] = "NumpadMultiply",
        ["Divide"] = "NumpadDivide",
        ["Decimal"] = "NumpadDecimal",
        ["Separator"] = "NumpadComma",  //  la touche ,/. du pavé Brésil/ABNT2
        ["OemPlus"] = "Equal",
        ["OemMinus"] = "Minus",
        ["OemComma"] = "Comma",
        ["OemPeriod"] = "Period",
        ["Oem1"] = "Semicolon",
        ["OemSemicolon"] = "Semicolon",
        ["Oem2"] = "Slash",
        ["OemQuestion"] = "Slash",
        ["Oem3"] = "Backquote",
        ["OemTilde"] = "Backquote",
        ["Oem4"] = "BracketLeft",
        ["OemOpenBrackets"] = "BracketLeft",
        ["Oem5"] = "Backslash",
        ["OemPipe"] = "Backslash",
        ["Oem6"] = "BracketRight",
        ["OemCloseBrackets"] = "BracketRight",
        ["Oem7"] = "Quote",
        ["OemQuotes"] = "Quote",
        ["Oem102"] = "IntlBackslash",
        ["OemBackslash"] = "IntlBackslash",
        ["Pause"] = "Pause",
        ["Scroll"] = "ScrollLock",
        ["NumLock"] = "NumLock",
        ["Capital"] = "CapsLock",       // frappe CapsLock brute ( = "CapsLock")
        ["CapsLock"] = "CapsLock",       // .NET Iso1 nomme la touche CapsLock-machine ainsi
        ["Snapshot"] = "PrintScreen",
        ["PrintScreen"] = "PrintScreen",
        ["Apps"] = "ContextMenu",
    };

    // modificateurs : des noms bruts peuvent arriver de build .NET différentes.
    private static readonly HashSet<string> Modifiers = new(StringComparer.Ordinal) {
        "LeftCtrl", "RightCtrl", "LeftShift", "RightShift",
        "LeftAlt", "RightAlt", "LWin", "RWin",
        "System",                        //  OEM Win
        "LeftCtrlKey", "RightCtrlKey", "LeftShiftKey", "RightShiftKey", //  .NET Iso1
    };

    /// <summary>Modificateur seul - ignoré : les modificateurs du combo voyagent en booléens du triplet.</summary>
    public static bool IsModifier(string keyName) => Modifiers.Contains(keyName);

    /// <summary>
    /// Code clavier HID sous lequel ranger <paramref name="keyName"/> (nom brut .NET =
    /// ConsoleKey d'une touche matérielle, normalisé à la capture), ou null si le
    /// code est inclassable.
    /// </summary>
    public static string FromKeyName(string keyName) {
        // Empty names and lone modifiers give null: a modifier never becomes a stored code, it
        // rides as one of the stroke's booleans.
        if (string.IsNullOrEmpty(keyName) || IsModifier(keyName)) return null;
        // Only one uppercase ASCII letter qualifies, so "Q" becomes "KeyQ"; a lowercase "q" falls
        // through to the table and gives null.
        if (keyName.Length == 1 && keyName[0] is >= 'A' and <= 'Z')
            return "Key" + keyName;
        // Top-row digits arrive as D plus one digit, so "D7" becomes "Digit7".
        if (keyName.Length == 2 && keyName[0] == 'D' && char.IsAsciiDigit(keyName[1]))
            return "Digit" + keyName[1];
        // Exactly "NumPad" plus one digit, seven chars; the output lowers the P, so "NumPad3"
        // becomes "Numpad3".
        if (keyName.Length == 7 && keyName.StartsWith("NumPad", StringComparison.Ordinal)
            && char.IsAsciiDigit(keyName[6]))
            return "Numpad" + keyName[6];
        // F1 through F24 come back unchanged; "F0" or "F25" miss here and also miss the table, so
        // they give null. A bare "F" was already taken as "KeyF".
        if (keyName.Length is 2 or 3 && keyName[0] == 'F'
            && int.TryParse(System.MemoryExtensions.AsSpan(keyName, 1), out int n) && n is >= 1 and <= 24)
            return keyName;              //  F1..F24 - noms du .NET = codes HID
        // Lookup is ordinal and case-sensitive; any name outside the table gives null, marking the
        // key as unclassifiable.
        return Named.GetValueOrDefault(keyName);
    }

    /// <summary>UNE touche de saisie physique : lettre-code, chiffre (clavier ou pavé), espace ou ponctuation US.</summary>
    public static bool IsPrintable(string code) =>
        code.StartsWith("Key", StringComparison.Ordinal)
        || code.StartsWith("Digit", StringComparison.Ordinal)
        || (code.StartsWith("Numpad", StringComparison.Ordinal) && code != "NumpadEnter")
        || code is "Space" or "Equal" or "Minus" or "Comma" or "Slash" or "Quote"
         or "Period" or "Semicolon" or "Backquote" or "Backslash"
         or "BracketLeft" or "BracketRight" or "IntlBackslash";
}
