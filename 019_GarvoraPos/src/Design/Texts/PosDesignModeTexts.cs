/*
 * Supplies the text of the register's screen-setup mode as read-only string properties. Each
 * property looks up a fixed key in one shared PosText instance and passes a default text along
 * with it. That instance is chosen once in the constructor. Because every property is
 * expression-bodied, each read performs a new lookup instead of returning a stored string. Texts
 * containing brace slots such as {workspace} or {count} are templates. The static Fill helper
 * forwards such a template and its key/value pairs to PosText.Fill to build the final text.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garvora.Pos.Design.Texts;

/// <summary>
/// Текстове на режима за настройка на екрана — вход, toast-ове, бутоните в библиотеката и др.
/// Ключове „DesignMode…"; стойностите по подразбиране са на английски и се вземат през PosText.
/// </summary>
public sealed class PosDesignModeTexts
{
    /// <summary>
    /// Every property below reads through this one field. It is readonly and assigned only in the
    /// constructor, so an instance stays bound to the same PosText for its whole lifetime. To show
    /// texts from another PosText, create a new PosDesignModeTexts with it.
    /// </summary>
    private readonly PosText _t;
    /// <summary>
    /// Passing null, or calling with no argument, falls back to PosText.En. As a result, new
    /// PosDesignModeTexts() looks every key up in that static instance.
    /// </summary>
    public PosDesignModeTexts(PosText? text = null) => _t = text ?? PosText.En;

    /// <summary>
    /// Every key in this class is "DesignMode" followed by the property name, so EntryTitle reads
    /// "DesignModeEntryTitle" and PadEmpty reads "DesignModePadEmpty". Keep that pattern when
    /// adding a property so a key can be found from its property and back. The second indexer
    /// argument is the default text for the key.
    /// </summary>
    public string EntryTitle => _t["DesignModeEntryTitle", "Screen setup"];
    public string EntryHere => _t["DesignModeEntryHere", "Set up here"];
    public string EntryHereHint => _t["DesignModeEntryHereHint", "Buttons, menus and lists of this register"];
    public string EntrySite => _t["DesignModeEntrySite", "Open on the website"];
    public string EntrySiteHint => _t["DesignModeEntrySiteHint", "All workplaces and templates"];
    /// <summary>
    /// EntryManagerOnly and EntryApprove are plain sentences with no slots, so they can be shown as
    /// returned without going through Fill.
    /// </summary>
    public string EntryManagerOnly => _t["DesignModeEntryManagerOnly", "Changed by the owner or a manager"];
    public string EntryApprove => _t["DesignModeEntryApprove", "Enter manager PIN"];
    /// <summary>
    /// The two blocked-entry texts are separate keys, so each reason for refusing entry gets its
    /// own wording and translation. They carry no slots.
    /// </summary>
    public string EntryBlockedPayment => _t["DesignModeEntryBlockedPayment", "Finish the payment first"];
    public string EntryBlockedDevice => _t["DesignModeEntryBlockedDevice", "Wait until the terminal or fiscal device finishes"];
    public string EntryUnsavedTitle => _t["DesignModeEntryUnsavedTitle", "The ticket has items"];
    public string EntrySaveBill => _t["DesignModeEntrySaveBill", "Save the bill and continue"];
    /// <summary>
    /// Stay here and ExitStay further down share the default "Stay" but use different keys, so
    /// translations of the two can differ without one affecting the other.
    /// </summary>
    public string EntryStay => _t["DesignModeEntryStay", "Stay"];
    public string ResumeTitle => _t["DesignModeResumeTitle", "Continue the setup?"];
    /// <summary>
    /// This template has three slots: {count}, {date} and {workspace}. The property returns the
    /// template with the braces in place; substitution happens only when the string is passed
    /// through Fill with matching keys. Filling count 5, a date and workspace "Bar" yields one
    /// sentence built from the default text.
    /// </summary>
    public string ResumeBody => _t["DesignModeResumeBody", "{count} changes from {date}, workplace “{workspace}”"];
    public string ResumeContinue => _t["DesignModeResumeContinue", "Continue"];
    public string ResumeDiscard => _t["DesignModeResumeDiscard", "Start over"];

    /// <summary>
    /// The title template needs both {workspace} and {target}. TargetDevice and TargetWorkspace on
    /// the next two lines are plain strings with no slots of their own.
    /// </summary>
    public string Title => _t["DesignModeTitle", "Screen setup · {workspace} · {target}"];
    public string TargetDevice => _t["DesignModeTargetDevice", "this register"];
    public string TargetWorkspace => _t["DesignModeTargetWorkspace", "workplace"];
    public string Sample => _t["DesignModeSample", "Sample"];
    public string SampleHint => _t["DesignModeSampleHint", "The register is not selling: sample data, buttons do not run"];
    public string Window => _t["DesignModeWindow", "Window"];
    public string ViewScreen => _t["DesignModeViewScreen", "On screen"];
    public string ViewList => _t["DesignModeViewList", "As a list"];
    public string Undo => _t["DesignModeUndo", "Undo"];
    public string Redo => _t["DesignModeRedo", "Redo"];
    /// <summary>
    /// Unlike the plain Undo above it, this variant is a template and needs an {action} value
    /// before it is shown.
    /// </summary>
    public string UndoNamed => _t["DesignModeUndoNamed", "Undo: {action}"];
    public string Add => _t["DesignModeAdd", "Add"];
    public string More => _t["DesignModeMore", "More"];
    /// <summary>
    /// The {count} slot sits inside parentheses in the default text. Filling count 3 would read
    /// "Hints (3)".
    /// </summary>
    public string Warnings => _t["DesignModeWarnings", "Hints ({count})"];
    public string Defer => _t["DesignModeDefer", "Set aside"];
    public string Cancel => _t["DesignModeCancel", "Cancel"];
    public string Save => _t["DesignModeSave", "Save"];
    public string BarDockDown => _t["DesignModeBarDockDown", "Move bar down"];
    public string BarDockUp => _t["DesignModeBarDockUp", "Move bar up"];
    /// <summary>
    /// Two slots here: {shown} and {total}. With the default text, shown 6 and total 9 would read
    /// "6 of 9 visible". The order of the numbers comes from the template, not from the caller, so
    /// a translation can reorder them.
    /// </summary>
    public string ZoneCount => _t["DesignModeZoneCount", "{shown} of {total} visible"];

    /// <summary>
    /// The accessibility templates share slot names with the toasts, including {name}, {zone} and
    /// {pos}. A11yElement also needs {count}. With the default text, name "Discount", zone "Bottom
    /// bar", pos 2 and count 5 would read "Discount — Bottom bar, place 2 of 5".
    /// </summary>
    public string A11yElement => _t["DesignModeA11yElement", "{name} — {zone}, place {pos} of {count}"];
    public string A11ySelected => _t["DesignModeA11ySelected", "{name}, selected"];
    public string A11yHidden => _t["DesignModeA11yHidden", "{name}, hidden"];
    public string A11yZone => _t["DesignModeA11yZone", "{zone}: {count} items"];

    // Действия с избрания елемент.
    public string ActPrev => _t["DesignModeActPrev", "Left"];
    /// <summary>
    /// The keys of this pair say Prev and Next while their default texts say "Left" and "Right".
    /// ActUp and ActDown below keep the key name and the text aligned.
    /// </summary>
    public string ActNext => _t["DesignModeActNext", "Right"];
    public string ActUp => _t["DesignModeActUp", "Up"];
    public string ActDown => _t["DesignModeActDown", "Down"];
    public string ActMove => _t["DesignModeActMove", "Move to…"];
    public string ActPlace => _t["DesignModeActPlace", "Rearrange"];
    public string ActSize => _t["DesignModeActSize", "Size"];
    public string ActIcon => _t["DesignModeActIcon", "Icon"];
    public string ActLabel => _t["DesignModeActLabel", "Label"];
    public string ActHide => _t["DesignModeActHide", "Hide"];
    public string ActShow => _t["DesignModeActShow", "Show"];
    public string ActRestore => _t["DesignModeActRestore", "Back to default place"];
    public string ActProps => _t["DesignModeActProps", "Properties…"];
    /// <summary>
    /// "1 or 2 cells" is fixed text with no slot. The two cell counts cannot be changed through
    /// Fill.
    /// </summary>
    public string ActSpan => _t["DesignModeActSpan", "1 or 2 cells"];
    public string ActEditButton => _t["DesignModeActEditButton", "Edit"];
    public string ActRemoveButton => _t["DesignModeActRemoveButton", "Delete button"];
    public string ActClose => _t["DesignModeActClose", "Deselect"];

    public string PlaceHint => _t["DesignModePlaceHint", "Tap where “{name}” should go"];
    public string PlaceCancel => _t["DesignModePlaceCancel", "Cancel"];

    public string SizeIcon => _t["DesignModeSizeIcon", "Icon only"];
    public string SizeSm => _t["DesignModeSizeSm", "Small"];
    public string SizeMd => _t["DesignModeSizeMd", "Normal"];
    public string SizeLg => _t["DesignModeSizeLg", "Large"];
    /// <summary>
    /// SizeMm is the only size option that is a template. It needs an {mm} value, unlike the four
    /// fixed size names above it.
    /// </summary>
    public string SizeMm => _t["DesignModeSizeMm", "{mm} mm"];

    public string IconSearch => _t["DesignModeIconSearch", "Find an icon"];
    public string IconDefault => _t["DesignModeIconDefault", "Default icon"];
    public string LabelField => _t["DesignModeLabelField", "Label"];
    /// <summary>
    /// Only {n} is a slot here; the 16 is literal text in the default string. Filling n 7 would
    /// read "7/16". The 16 in the default does not follow any value set elsewhere.
    /// </summary>
    public string LabelCount => _t["DesignModeLabelCount", "{n}/16"];
    public string LabelDefault => _t["DesignModeLabelDefault", "Default label"];
    public string LabelNotTranslated => _t["DesignModeLabelNotTranslated", "The label is not translated — write it in your cashiers’ language"];
    public string LabelIconOnly => _t["DesignModeLabelIconOnly", "On an icon-only button the label shows as a tooltip"];
    public string LabelDone => _t["DesignModeLabelDone", "Done"];

    // Библиотеката.
    public string LibTitle => _t["DesignModeLibTitle", "Library"];
    /// <summary>
    /// LibSearch and LibEmpty are full prompts rather than labels. LibEmpty refers to "All" in
    /// quotes, matching the default of LibAll on the next line; a translation of one would need the
    /// same word in the other to stay consistent.
    /// </summary>
    public string LibSearch => _t["DesignModeLibSearch", "Find a button…"];
    public string LibAll => _t["DesignModeLibAll", "All"];
    public string LibHidden => _t["DesignModeLibHidden", "Hidden"];
    public string LibNew => _t["DesignModeLibNew", "New"];
    public string LibOwn => _t["DesignModeLibOwn", "Own buttons"];
    public string LibPut => _t["DesignModeLibPut", "Place"];
    public string LibPutTo => _t["DesignModeLibPutTo", "To…"];
    public string LibEmpty => _t["DesignModeLibEmpty", "Nothing found — try another word or “All”"];
    public string LibOwnNew => _t["DesignModeLibOwnNew", "+ Own button"];
    public string LibBySections => _t["DesignModeLibBySections", "By section"];

    // Собствен бутон.
    public string CbTitle => _t["DesignModeCbTitle", "Own button"];
    /// <summary>
    /// Only {n} is a slot; "of 3" is fixed in the default text. Filling n 2 would read "Step 2 of
    /// 3".
    /// </summary>
    public string CbStep => _t["DesignModeCbStep", "Step {n} of 3"];
    public string CbKindDish => _t["DesignModeCbKindDish", "Item to the ticket"];
    public string CbKindCategory => _t["DesignModeCbKindCategory", "Open a category"];
    public string CbKindQuickSet => _t["DesignModeCbKindQuickSet", "★ set"];
    public string CbKindLink => _t["DesignModeCbKindLink", "Link"];
    public string CbNoQuickSets => _t["DesignModeCbNoQuickSets", "No ★ sets yet"];
    public string CbNoLinks => _t["DesignModeCbNoLinks", "No links yet"];
    /// <summary>
    /// The figure 40 is literal text, not a slot, so this message shows that number whatever limit
    /// the caller checks.
    /// </summary>
    public string CbLimit => _t["DesignModeCbLimit", "Already 40 own buttons"];
    public string CbWhere => _t["DesignModeCbWhere", "Where to place it"];
    /// <summary>
    /// The {label} slot appears inside typographic quotes in the default text, so callers pass the
    /// bare label without quotes.
    /// </summary>
    public string CbRemoveConfirm => _t["DesignModeCbRemoveConfirm", "Delete “{label}”? It disappears from all screens of the workplace"];
    public string CbBack => _t["DesignModeCbBack", "Back"];
    public string CbNext => _t["DesignModeCbNext", "Next"];
    public string CbDone => _t["DesignModeCbDone", "Done"];

    // Списъкът.
    public string ListTitle => _t["DesignModeListTitle", "As a list"];
    /// <summary>
    /// ListHidden needs a {count} value. ListTitle above and ViewList share the default "As a list"
    /// but are separate keys that can be translated apart.
    /// </summary>
    public string ListHidden => _t["DesignModeListHidden", "Hidden ({count})"];
    public string ListOtherZone => _t["DesignModeListOtherZone", "To another zone"];
    public string ListLocate => _t["DesignModeListLocate", "Show on screen"];
    public string HintList => _t["DesignModeHintList", "On a small screen the list is easier"];
    public string ListViewTitle => _t["DesignModeListViewTitle", "List view"];
    public string ListViewView => _t["DesignModeListViewView", "View"];
    public string ListViewFields => _t["DesignModeListViewFields", "Row fields"];
    public string ListViewSort => _t["DesignModeListViewSort", "Sort"];
    public string ListViewDensity => _t["DesignModeListViewDensity", "Density"];
    public string ListViewReset => _t["DesignModeListViewReset", "As default"];

    public string CatalogTitle => _t["DesignModeCatalogTitle", "Catalog view"];
    public string GeometryTitle => _t["DesignModeGeometryTitle", "Screen"];
    /// <summary>
    /// The {reason} slot is filled by the caller. The surrounding sentence, including the quoted
    /// word "Auto", comes from this template.
    /// </summary>
    public string GeoAuto => _t["DesignModeGeoAuto", "“Auto” applies on this screen: {reason}"];
    public string PadTitle => _t["DesignModePadTitle", "Key panel"];
    public string PadSlot => _t["DesignModePadSlot", "Panel position"];
    public string PadCols => _t["DesignModePadCols", "Columns"];
    public string PadRows => _t["DesignModePadRows", "Rows"];
    public string PadButtonSize => _t["DesignModePadButtonSize", "Key size"];
    public string PadAssign => _t["DesignModePadAssign", "Assign a command…"];
    public string PadEmpty => _t["DesignModePadEmpty", "Free key"];

    public string Revert => _t["DesignModeRevert", "Revert to how it was"];
    public string Reset => _t["DesignModeReset", "Back to default"];
    public string ResetTitle => _t["DesignModeResetTitle", "Remove this register’s setup?"];
    /// <summary>
    /// The {workspace} slot appears inside quotes in the default text. The same slot name is used
    /// by Title, ResumeBody, SaveWorkspace, SaveRebind, ConflictBody and SourceNews.
    /// </summary>
    public string ResetBody => _t["DesignModeResetBody", "The register will look like workplace “{workspace}” again"];
    public string ResetOk => _t["DesignModeResetOk", "Remove"];
    public string ResetOnSite => _t["DesignModeResetOnSite", "Templates and workplace defaults — on the website"];

    public string ToastHidden => _t["DesignModeToastHidden", "“{name}” hidden"];
    /// <summary>
    /// ToastMoved combines {name}, {zone} and {pos}. With the default text, name "Tips", zone "Bar"
    /// and pos 3 would read "“Tips”: Bar, place 3". ToastHidden and ToastShown need only {name}.
    /// </summary>
    public string ToastMoved => _t["DesignModeToastMoved", "“{name}”: {zone}, place {pos}"];
    public string ToastShown => _t["DesignModeToastShown", "“{name}” is on screen"];
    public string ToastUndo => _t["DesignModeToastUndo", "Undo"];

    // Запис.
    public string SaveTitle => _t["DesignModeSaveTitle", "Save the screen setup"];
    public string SaveDevice => _t["DesignModeSaveDevice", "For this register"];
    /// <summary>
    /// The hint pair for the two save targets uses different slots: SaveDeviceHint needs {name},
    /// SaveWorkspace needs {workspace}, and SaveWorkspaceHint needs {count}.
    /// </summary>
    public string SaveDeviceHint => _t["DesignModeSaveDeviceHint", "“{name}”. Other registers won’t change"];
    public string SaveWorkspace => _t["DesignModeSaveWorkspace", "For all registers of workplace “{workspace}”"];
    public string SaveWorkspaceHint => _t["DesignModeSaveWorkspaceHint", "Registers that change: {count}"];
    public string SaveOthers => _t["DesignModeSaveOthers", "Different screen — check on the website:"];
    public string SaveName => _t["DesignModeSaveName", "Name"];
    public string SaveRebind => _t["DesignModeSaveRebind", "This register used workplace “{workspace}” — now it has its own setup"];
    public string SaveDropsProfile => _t["DesignModeSaveDropsProfile", "This register’s own setup will be removed"];
    /// <summary>
    /// SavedCloud and SavedLocal are alternative confirmations with no slots. Picking between them
    /// happens outside this class.
    /// </summary>
    public string SavedCloud => _t["DesignModeSavedCloud", "Saved"];
    public string SavedLocal => _t["DesignModeSavedLocal", "Saved on this register. We’ll send it when online"];
    public string SaveDenied => _t["DesignModeSaveDenied", "The setup stays on this register only: no right to change location settings"];
    public string SaveNoFile => _t["DesignModeSaveNoFile", "The location has no settings of its own yet — the setup stays on this register"];
    public string SaveError => _t["DesignModeSaveError", "Couldn’t save"];
    public string SaveRetry => _t["DesignModeSaveRetry", "Retry"];
    /// <summary>
    /// The 20 in SaveLimit is literal text. SaveLimitRetire on the following lines is a template
    /// and needs a {name} value.
    /// </summary>
    public string SaveLimit => _t["DesignModeSaveLimit", "Already 20 workplaces — nowhere to save a new register setup"];
    public string SaveLimitWorkspace => _t["DesignModeSaveLimitWorkspace", "Save for the workplace"];
    public string SaveLimitRetire => _t["DesignModeSaveLimitRetire", "Remove the setup of retired register “{name}”"];
    public string PendingBadge => _t["DesignModePendingBadge", "Setup waiting to be sent"];
    public string PendingConflict => _t["DesignModePendingConflict", "Setup not sent: the workplace was changed on the website"];

    // Конфликт при запис.
    public string ConflictTitle => _t["DesignModeConflictTitle", "The setup was changed on the website"];
    /// <summary>
    /// ConflictBody needs both {workspace} and {time}. The three choices that follow are plain
    /// button texts with no slots.
    /// </summary>
    public string ConflictBody => _t["DesignModeConflictBody", "While you were setting up, workplace “{workspace}” changed ({time})"];
    public string ConflictOverwrite => _t["DesignModeConflictOverwrite", "Overwrite"];
    public string ConflictCopy => _t["DesignModeConflictCopy", "Save as a copy"];
    public string ConflictTake => _t["DesignModeConflictTake", "Take the cloud version"];

    // Затваряне.
    public string DiscardTitle => _t["DesignModeDiscardTitle", "Discard changes ({count})?"];
    /// <summary>
    /// DiscardTitle just above carries a {count} slot inside parentheses. DiscardOk, Back and the
    /// Exit texts below are plain, and Back shares its default text with CbBack under a separate
    /// key.
    /// </summary>
    public string DiscardOk => _t["DesignModeDiscardOk", "Discard"];
    public string Back => _t["DesignModeBack", "Back"];
    public string ExitTitle => _t["DesignModeExitTitle", "Save the changes?"];
    public string ExitSave => _t["DesignModeExitSave", "Save…"];
    /// <summary>
    /// ExitDefer repeats the default "Set aside" of Defer under its own key, so the toolbar and the
    /// exit dialog can be worded differently in a translation.
    /// </summary>
    public string ExitDefer => _t["DesignModeExitDefer", "Set aside"];
    public string ExitDiscard => _t["DesignModeExitDiscard", "Discard"];
    public string ExitStay => _t["DesignModeExitStay", "Stay"];
    public string Incoming => _t["DesignModeIncoming", "New order — leave the setup?"];
    public string IncomingExit => _t["DesignModeIncomingExit", "Leave"];
    public string IncomingLater => _t["DesignModeIncomingLater", "Later"];
    public string SourceNews => _t["DesignModeSourceNews", "Workplace “{workspace}” has new changes — take them?"];
    public string SourceTake => _t["DesignModeSourceTake", "Take"];
    public string SourceTakeConfirm => _t["DesignModeSourceTakeConfirm", "This register’s changes will be replaced"];
    public string SourceLater => _t["DesignModeSourceLater", "Not now"];

    // Чужа подредба.
    public string OtherTitle => _t["DesignModeOtherTitle", "Take another register’s layout"];
    public string OtherStale => _t["DesignModeOtherStale", "offline for a long time"];
    public string OtherTake => _t["DesignModeOtherTake", "Take"];
    /// <summary>
    /// TransferTitle needs a {name} value, placed inside quotes before a possessive in the default
    /// text. TransferOk and TransferNo are plain.
    /// </summary>
    public string TransferTitle => _t["DesignModeTransferTitle", "Move register “{name}”’s setup to this one?"];
    public string TransferOk => _t["DesignModeTransferOk", "Move"];
    public string TransferNo => _t["DesignModeTransferNo", "No"];

    // История.
    public string HistoryOnSite => _t["DesignModeHistoryOnSite", "Version history — on the website"];

    // Препратки към настройките на печата и на клавиатурата.
    public string GotoPrintDocs => _t["DesignModeGotoPrintDocs", "Print slips…"];
    public string GotoKeypad => _t["DesignModeGotoKeypad", "Register keypad…"];

    public string Help => _t["DesignModeHelp", "How to set up"];
    public string Keys => _t["DesignModeKeys", "Keys"];
    public string SafeBanner => _t["DesignModeSafeBanner", "Safe view: the screen setup is not applied"];
    public string SafeConfigure => _t["DesignModeSafeConfigure", "Set up the screen"];
    public string SafeOff => _t["DesignModeSafeOff", "Back to my screen"];
    /// <summary>
    /// SafeTaps needs an {n} value. The count itself is supplied by the caller on each use; the
    /// template holds only the wording.
    /// </summary>
    public string SafeTaps => _t["DesignModeSafeTaps", "{n} more taps for safe view"];
    public string TooSmall => _t["DesignModeTooSmall", "The screen is too small for setup — reduce scaling or open the setup on the website"];

    // Предупрежденията.
    public string WarnOverflow => _t["DesignModeWarnOverflow", "Doesn’t fit on this screen — the register shows it under “More”"];
    public string WarnOverflowPad => _t["DesignModeWarnOverflowPad", "Not enough keys — the button goes back to its zone"];
    /// <summary>
    /// The 9 mm and 12 mm thresholds in these two warnings are literal text. Only the measured {mm}
    /// value is a slot. With the default text, mm 7 would read "Smaller than 9 mm — hard to hit
    /// with a finger (7 mm)".
    /// </summary>
    public string WarnSmall => _t["DesignModeWarnSmall", "Smaller than 9 mm — hard to hit with a finger ({mm} mm)"];
    public string WarnSmallMoney => _t["DesignModeWarnSmallMoney", "Money button smaller than 12 mm ({mm} mm)"];
    public string WarnSizeUnknown => _t["DesignModeWarnSizeUnknown", "Screen size unknown — set the diagonal to check button sizes"];
    public string SizeUnknownSet => _t["DesignModeSizeUnknownSet", "Set"];

    public string FlagRequired => _t["DesignModeFlagRequired", "Required — the register can’t work without it"];
    public string FlagNew => _t["DesignModeFlagNew", "New in this register version"];
    public string FlagUnsupported => _t["DesignModeFlagUnsupported", "This register doesn’t show this button — others do"];
    /// <summary>
    /// The default text starts with a lock character, so the symbol is part of the string rather
    /// than an added icon. A translation replaces it along with the words.
    /// </summary>
    public string RemoveRequired => _t["DesignModeRemoveRequired", "🔒 Required — stays on screen"];

    public string KbTitle => _t["DesignModeKbTitle", "Register keyboard"];
    public string KbShift => _t["DesignModeKbShift", "Capital letter"];
    public string KbBackspace => _t["DesignModeKbBackspace", "Delete"];
    public string KbSpace => _t["DesignModeKbSpace", "Space"];
    public string KbNextLayout => _t["DesignModeKbNextLayout", "Next layout"];
    public string KbDone => _t["DesignModeKbDone", "Done"];
    public string KbHide => _t["DesignModeKbHide", "Hide keyboard"];

    public string CsBlocks => _t["DesignModeCsBlocks", "Blocks on the screen"];
    public string CsSide => _t["DesignModeCsSide", "Ticket side"];
    public string CsSideFull => _t["DesignModeCsSideFull", "Full screen"];
    public string CsSideLeft => _t["DesignModeCsSideLeft", "Left"];
    public string CsSideRight => _t["DesignModeCsSideRight", "Right"];
    public string CsTextSize => _t["DesignModeCsTextSize", "Text size"];
    public string CsTextSm => _t["DesignModeCsTextSm", "Small"];
    public string CsTextMd => _t["DesignModeCsTextMd", "Normal"];
    public string CsTextLg => _t["DesignModeCsTextLg", "Large"];
    public string CsTextXl => _t["DesignModeCsTextXl", "Extra large"];
    public string CsPreview => _t["DesignModeCsPreview", "Preview"];
    /// <summary>
    /// CsPreviewOn needs an {n} value for the monitor. CsPreviewHere is its plain alternative with
    /// no slot.
    /// </summary>
    public string CsPreviewOn => _t["DesignModeCsPreviewOn", "Preview on monitor {n}"];
    public string CsPreviewHere => _t["DesignModeCsPreviewHere", "No second monitor — preview here"];
    public string CsPhaseIdle => _t["DesignModeCsPhaseIdle", "Idle"];
    public string CsPhaseTicket => _t["DesignModeCsPhaseTicket", "Ticket"];
    public string CsPhasePayment => _t["DesignModeCsPhasePayment", "Payment"];
    public string CsPhaseThanks => _t["DesignModeCsPhaseThanks", "Thank you"];
    public string CsSourceOwn => _t["DesignModeCsSourceOwn", "Own setting of this workplace"];
    /// <summary>
    /// CsSourcePoint and CsAsPoint share the default "Same as the location" under separate keys, so
    /// they can diverge in translation.
    /// </summary>
    public string CsSourcePoint => _t["DesignModeCsSourcePoint", "Same as the location"];
    public string CsSourceNone => _t["DesignModeCsSourceNone", "Not set up yet — the screen looks as before"];
    public string CsAsPoint => _t["DesignModeCsAsPoint", "Same as the location"];
    public string CsBlockHeader => _t["DesignModeCsBlockHeader", "Logo and name"];
    public string CsBlockTicketLines => _t["DesignModeCsBlockTicketLines", "Ticket lines"];
    public string CsBlockSavings => _t["DesignModeCsBlockSavings", "Discounts and savings"];
    public string CsBlockFees => _t["DesignModeCsBlockFees", "Fees and delivery"];
    public string CsBlockTips => _t["DesignModeCsBlockTips", "Tips"];
    public string CsBlockTotal => _t["DesignModeCsBlockTotal", "Total"];
    public string CsBlockPayQr => _t["DesignModeCsBlockPayQr", "QR for payment"];
    public string CsBlockThanks => _t["DesignModeCsBlockThanks", "Thank you after payment"];

    // Подреждането на категориите.
    public string CoEntry => _t["DesignModeCoEntry", "Category order"];
    public string CoHintPublish => _t["DesignModeCoHintPublish", "For all registers of this location. The website menu doesn’t change."];
    public string CoHintDevice => _t["DesignModeCoHintDevice", "Only on this register. The website menu doesn’t change."];
    public string CoHintGestures => _t["DesignModeCoHintGestures", "Tap to pick, tap to place. Long-press to drag."];
    public string CoRoot => _t["DesignModeCoRoot", "All categories"];
    public string CoSub => _t["DesignModeCoSub", "Subcategories"];
    public string CoResetMenu => _t["DesignModeCoResetMenu", "As in the menu"];
    public string CoResetAskPublish => _t["DesignModeCoResetAskPublish", "Restore the menu order of categories and items on all registers of this location?"];
    public string CoResetAskDevice => _t["DesignModeCoResetAskDevice", "Remove your own category order on this register?"];
    public string CoResetYes => _t["DesignModeCoResetYes", "Restore"];
    public string CoPlaceOwn => _t["DesignModeCoPlaceOwn", "This workplace has its own order here — change it in screen setup"];
    public string CoEmpty => _t["DesignModeCoEmpty", "No categories here"];
    /// <summary>
    /// CoPicked needs a {name} value. The rest of the category-order texts around it are plain.
    /// </summary>
    public string CoPicked => _t["DesignModeCoPicked", "Picked: {name} — tap where to place it"];
    public string CoSaving => _t["DesignModeCoSaving", "Saving…"];

    /// <summary>
    /// Forwards the template and the key/value tuples to PosText.Fill unchanged and returns its
    /// result. It is static, so it works on any template string and does not use the instance's
    /// PosText. Each tuple pairs a slot name with a value, as in Fill(texts.ZoneCount, ("shown",
    /// 6), ("total", 9)).
    /// </summary>
    public static string Fill(string template, params (string Key, object? Value)[] args)
        => PosText.Fill(template, args);
}
