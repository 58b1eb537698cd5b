/*
 * Declares three customer-screen enums, which default to Ready, None and Shown.
 */
namespace Garvora.Pos.Display;

public enum CustomerScreenFileState { Ready, Gone, Retry }

public enum CustomerScreenNotice { None, Mirrored, FirstShown }

public enum CustomerScreenState { Shown, Off, NoSecondMonitor, Mirrored, StandaloneApp }
