/*
 * Declares two enums with no logic: PosKbAction with three values and PosKbKeyKind with eight.
 */
namespace Garvora.Pos.Design.Keyboard;

public enum PosKbAction { None, Done, Hide }

public enum PosKbKeyKind { Char, Shift, Backspace, Space, NextLayout, Symbols, Done, Hide }

