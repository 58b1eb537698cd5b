namespace Garvora.Pos.Design.Keyboard;

public enum PosDesignFieldKind { Label, Search, ProfileName, Number }

public enum PosFocusTrigger { Touch, Pointer, Keyboard, Button }

public enum PosKbAction { None, Done, Hide }

public enum PosKbKeyKind { Char, Shift, Backspace, Space, NextLayout, Symbols, Done, Hide }

/// <summary>
/// None is zero and so the input mode of an unset field.
/// </summary>
public enum PosTextInputMode { None, System, Register, Numpad }
