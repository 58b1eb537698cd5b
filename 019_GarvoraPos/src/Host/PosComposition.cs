/*
 * Declares the host enums: category strip kinds, eleven hotkeys from Search=0 to RemoveLine=10,
 * and kinds of key field.
 */
using Garvora.Pos.Hotel;

namespace Garvora.Pos.Host;

public enum CategoryStripKind { None, Flat, Level }

public enum PosHotkey
{
    Search,
    Receipts,
    Shift,
    CashExact,
    Card,
    Park,
    Pay,
    Quantity,
    StepUp,
    StepDown,
    RemoveLine,
}

public enum PosKeyField { None, Line, Multiline }
