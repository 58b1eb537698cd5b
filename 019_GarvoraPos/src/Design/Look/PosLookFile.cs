/*
 * Declares the look-file enums for button actions, choice presets, auto-table actions, selection
 * and size, plus a set of string reason codes for choices.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Look;

public enum PosButtonActionKind { Item, Category, QuickSet, Link }

public enum PosChoiceAutoTableAction { None, Apply, Undo }

public enum PosChoicePresetAction { Armed, Disarmed, OpenList }

/// <summary>
/// These are const strings, so code compiled into other assemblies keeps the old text until it is
/// rebuilt after a value changes.
/// </summary>
public static class PosChoiceReason
{
    public const string NotChoice = "notChoice";
    public const string Unset = "unset";
    public const string Unknown = "unknown";
    public const string NotAllowed = "notAllowed";
    public const string NotInRow = "notInRow";
    public const string NotSupported = "notSupported";
    public const string NoRoom = "noRoom";
}

public enum PosChoiceSelect { Noop, Apply }

public enum PosLookSize { Icon, Sm, Md, Lg }
