/*
 * Declares the keyboard enums; each defaults to its first member, for example None for
 * PosTextInputMode.
 */
namespace Garvora.Pos.Design.Keyboard;

public enum PosDesignFieldKind { Label, Search, ProfileName, Number }

public enum PosFocusTrigger { Touch, Pointer, Keyboard, Button }

public enum PosTextInputMode { None, System, Register, Numpad }
